// Stand-in for the game itself building its windows: the host example (or a test) opens a window,
// hangs nodes, texts, pictures and components under it, moves the cursor, shows a tooltip and closes
// the window again. Everything is allocated in native memory and registered with the unit manager,
// where the plugin finds it as it finds the game's windows.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.Interop;
using InteropGenerator.Runtime;

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    public static unsafe partial class StandInUi
    {
        private const int NodeListCapacity = 512;

        // Large enough for every component kind.
        private const int ComponentSize = 512;


        private static RaptureAtkUnitManager* Manager => RaptureAtkUnitManager.Instance();

        /// <summary>Opens a window of type <typeparamref name="T"/> (an addon that starts with AtkUnitBase): ready, visible, with a root node.</summary>
        public static T* Open<T>(string name, ushort id = 0)
            where T : unmanaged => (T*)Open(name, id, sizeof(T));

        /// <summary>Opens a window of its own addon type where one is declared here (AddonSelectOk for "SelectOk"), else a plain one.</summary>
        public static AtkUnitBase* Open(string name, ushort id = 0) =>
            Open(name, id, typeof(AtkUnitBase).Assembly.GetType($"{typeof(StandInUi).Namespace}.Addon{name}") is { IsValueType: true } own
                ? (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf))!.MakeGenericMethod(own).Invoke(null, null)!
                : 0);

        private static AtkUnitBase* Open(string name, ushort id, int size)
        {
            var addon = (AtkUnitBase*)NativeMemory.AllocZeroed((nuint)Math.Max(size, sizeof(AtkUnitBase)));
            var bytes = Encoding.UTF8.GetBytes(name);
            for (var i = 0; i < bytes.Length && i < 31; i++)
            {
                addon->Name[i] = bytes[i];
            }
            addon->Id = id;
            addon->UldManager.NodeList = (AtkResNode**)NativeMemory.AllocZeroed((nuint)(sizeof(nint) * NodeListCapacity));
            var root = NewNode<AtkResNode>(NodeType.Res, 1);
            addon->RootNode = root;
            addon->UldManager.RootNode = root;
            addon->UldManager.NodeList[addon->UldManager.NodeListCount++] = root;
            addon->IsReady = true;
            addon->IsVisible = true;
            AddTo(ref Manager->AllLoadedUnitsList, addon);
            return addon;
        }

        /// <summary>A plain container node under <paramref name="parent"/> (the window's root when null).</summary>
        public static AtkResNode* AddRes(AtkUnitBase* addon, AtkResNode* parent, uint id, float x = 0, float y = 0)
        {
            var node = NewNode<AtkResNode>(NodeType.Res, id);
            Attach(addon, parent, node, x, y);
            return node;
        }

        /// <summary>A text node showing <paramref name="text"/>.</summary>
        public static AtkTextNode* AddText(AtkUnitBase* addon, AtkResNode* parent, uint id, string text, float x = 0, float y = 0)
        {
            var node = NewNode<AtkTextNode>(NodeType.Text, id);
            node->NodeText.SetString(text);
            Attach(addon, parent, (AtkResNode*)node, x, y);
            return node;
        }

        /// <summary>A picture node drawing an icon (0 for none) from <paramref name="path"/>.</summary>
        public static AtkImageNode* AddImage(AtkUnitBase* addon, AtkResNode* parent, uint id, uint iconId, string path)
        {
            var node = NewNode<AtkImageNode>(NodeType.Image, id);
            var list = Alloc<AtkUldPartsList>();
            list->Parts = Alloc<AtkUldPart>();
            list->PartCount = 1;
            list->Parts->UldAsset = Alloc<AtkUldAsset>();
            var resource = Alloc<AtkTextureResource>();
            resource->IconId = iconId;
            resource->FileName = new CStringPointer(Utf8(path));
            list->Parts->UldAsset->AtkTexture.Resource = resource;
            node->PartsList = list;
            Attach(addon, parent, (AtkResNode*)node, 0, 0);
            return node;
        }

        /// <summary>
        /// A component node of <paramref name="kind"/> with its component; its own nodes are added with it as parent.
        /// <paramref name="definition"/> is the node's type, the window's number for the component's definition (1000 or more).
        /// </summary>
        public static AtkComponentNode* AddComponent(AtkUnitBase* addon, AtkResNode* parent, uint id, ComponentType kind, float x = 0, float y = 0, ushort definition = (ushort)NodeType.Component)
        {
            var node = NewNode<AtkComponentNode>((NodeType)definition, id);
            var component = (AtkComponentBase*)NativeMemory.AllocZeroed(ComponentSize);
            component->ComponentKind = kind;
            component->OwnerNode = node;
            component->UldManager.NodeList = (AtkResNode**)NativeMemory.AllocZeroed((nuint)(sizeof(nint) * NodeListCapacity));
            if (kind is ComponentType.Button or ComponentType.CheckBox or ComponentType.RadioButton or ComponentType.ListItemRenderer)
            {
                ((AtkComponentButton*)component)->IsEnabled = true;
            }
            node->Component = component;
            node->AtkResNode.NodeFlags |= NodeFlags.Focusable;
            Attach(addon, parent, (AtkResNode*)node, x, y);
            return node;
        }

        /// <summary>A collision node that hands focus to <paramref name="linked"/>'s component.</summary>
        public static AtkCollisionNode* AddCollision(AtkUnitBase* addon, AtkResNode* parent, uint id, AtkComponentNode* linked)
        {
            var node = NewNode<AtkCollisionNode>(NodeType.Collision, id);
            node->LinkedComponent = linked == null ? null : linked->Component;
            Attach(addon, parent, (AtkResNode*)node, 0, 0);
            var count = addon->CollisionNodeListCount;
            var list = (AtkResNode**)NativeMemory.AllocZeroed((nuint)(sizeof(nint) * (count + 1)));
            for (var i = 0; i < count; i++)
            {
                list[i] = addon->CollisionNodeList[i];
            }
            list[count] = (AtkResNode*)node;
            addon->CollisionNodeList = list;
            addon->CollisionNodeListCount = count + 1;
            return node;
        }

        public static void SetText(AtkTextNode* node, string text) => node->NodeText.SetString(text);

        /// <summary>Native UTF-8 text that stays for the session (for labels and file names).</summary>
        public static byte* Utf8(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var buffer = (byte*)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
            bytes.CopyTo(new Span<byte>(buffer, bytes.Length));
            return buffer;
        }

        public static T* Alloc<T>(int count = 1)
            where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)(sizeof(T) * Math.Max(1, count)));

        public static void SetVisible(AtkResNode* node, bool visible)
        {
            node->NodeFlags = visible ? node->NodeFlags | NodeFlags.Visible : node->NodeFlags & ~NodeFlags.Visible;
        }

        /// <summary>Gives the window focus with the cursor on <paramref name="node"/> (null: no cursor node).</summary>
        public static void Focus(AtkUnitBase* addon, AtkResNode* node)
        {
            addon->CursorTarget = node;
            Manager->FocusedAddon = addon;
            Manager->CursorFocusNode = node;
            RemoveFrom(ref Manager->FocusedUnitsList, addon);
            AddTo(ref Manager->FocusedUnitsList, addon);
        }

        /// <summary>Moves the cursor within the focused window.</summary>
        public static void MoveCursor(AtkUnitBase* addon, AtkResNode* node)
        {
            addon->CursorTarget = node;
            if (Manager->FocusedAddon == addon)
            {
                Manager->CursorFocusNode = node;
            }
        }

        /// <summary>Shows or hides a window without closing it.</summary>
        public static void Show(AtkUnitBase* addon, bool visible) => addon->IsVisible = visible;

        /// <summary>Closes the window: it leaves the loaded and focused lists. Its memory stays, as the plugin may still hold its address.</summary>
        public static void Close(AtkUnitBase* addon)
        {
            addon->IsVisible = false;
            addon->IsReady = false;
            RemoveFrom(ref Manager->AllLoadedUnitsList, addon);
            RemoveFrom(ref Manager->FocusedUnitsList, addon);
            if (Manager->FocusedAddon == addon)
            {
                Manager->FocusedAddon = null;
                Manager->CursorFocusNode = null;
            }
            if ((AtkUnitBase*)Manager->AddonOperationGuide == addon)
            {
                Manager->AddonOperationGuide = null;
            }
        }

        /// <summary>The node the game is showing a tooltip for (null: none).</summary>
        public static void ShowTooltipFor(AtkResNode* node) => AtkStage.Instance()->TooltipManager.TargetNode = node;

        /// <summary>Closes every window and forgets focus and tooltips.</summary>
        public static void Reset()
        {
            var manager = Manager;
            manager->AllLoadedUnitsList.Count = 0;
            manager->FocusedUnitsList.Count = 0;
            manager->FocusedAddon = null;
            manager->CursorFocusNode = null;
            manager->AddonOperationGuide = null;
            AtkStage.Instance()->TooltipManager = default;
        }

        private static T* NewNode<T>(NodeType type, uint id)
            where T : unmanaged
        {
            var node = (AtkResNode*)NativeMemory.AllocZeroed((nuint)sizeof(T));
            node->Type = type;
            node->NodeId = id;
            node->NodeFlags = NodeFlags.Visible | NodeFlags.Enabled;
            node->Color.A = 255;
            return (T*)node;
        }

        // Hangs the node under its parent: a component's own nodes go on the component's tree, the rest
        // on the parent's child chain. Each node is listed where GetNodeById looks for it: in the nearest
        // component above it, or else the window.
        private static void Attach(AtkUnitBase* addon, AtkResNode* parent, AtkResNode* node, float x, float y)
        {
            if (parent == null)
            {
                parent = addon->RootNode;
            }
            node->ParentNode = parent;
            node->X = x;
            node->Y = y;
            node->ScreenX = parent->ScreenX + x;
            node->ScreenY = parent->ScreenY + y;
            var owner = parent->GetAsAtkComponentNode();
            if (owner != null && owner->Component != null)
            {
                Append(ref owner->Component->UldManager.RootNode, node);
            }
            else
            {
                Append(ref parent->ChildNode, node);
            }
            ref var list = ref addon->UldManager;
            for (var up = parent; up != null; up = up->ParentNode)
            {
                if (up->GetAsAtkComponentNode() is var component && component != null && component->Component != null)
                {
                    list = ref component->Component->UldManager;
                    break;
                }
            }
            list.NodeList[list.NodeListCount++] = node;
        }

        // As the game links them: the parent holds its last child, each child's PrevSiblingNode the one
        // before it, and NextSiblingNode the one after.
        private static void Append(ref AtkResNode* last, AtkResNode* node)
        {
            if (last != null)
            {
                last->NextSiblingNode = node;
                node->PrevSiblingNode = last;
            }
            last = node;
        }

        private static void AddTo(ref AtkUnitList list, AtkUnitBase* addon)
        {
            if (list.Count < AtkUnitList.Capacity)
            {
                list.EntriesPointer[list.Count++] = new Pointer<AtkUnitBase> { Value = addon };
            }
        }

        private static void RemoveFrom(ref AtkUnitList list, AtkUnitBase* addon)
        {
            var kept = 0;
            for (var i = 0; i < list.Count; i++)
            {
                if (list.EntriesPointer[i].Value != addon)
                {
                    list.EntriesPointer[kept++] = list.EntriesPointer[i];
                }
            }
            list.Count = (ushort)kept;
        }
    }
}
