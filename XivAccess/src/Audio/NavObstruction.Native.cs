using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using XivAccess.Diagnostics;

namespace XivAccess.Audio;

/// <summary>
/// The query itself: binding the native part's obstruction query, running it for the collected
/// points under the driver lock, keeping its counts, and turning its results into the per-voice
/// records the game's path applies.
/// </summary>
internal sealed unsafe partial class NavObstruction
{
   private delegate* unmanaged<NativeConfig*, NativePoint*, int, NativeResult*, NativeTick*, uint> query;

   /// <summary>
   /// Binds the query from the native part beside the plugin (the same library GameSound loads),
   /// which must speak GameSound's ABI. Anything missing is a failure.
   /// </summary>
   private void Bind()
   {
      string path = Path.Combine(pluginDirectory, GameSound.NativeFileName);
      if (!NativeLibrary.TryLoad(path, out nint library))
      {
         failures.Add($"{GameSound.NativeFileName} could not be loaded from {path}");
         return;
      }

      if (!NativeLibrary.TryGetExport(library, "xgs_abi", out nint abi))
      {
         failures.Add($"{GameSound.NativeFileName} does not say its ABI");
         return;
      }

      uint spoken = ((delegate* unmanaged<uint>)abi)();
      if (spoken != GameSound.NativeAbi)
      {
         failures.Add($"{GameSound.NativeFileName} speaks ABI {spoken}, not {GameSound.NativeAbi}");
         return;
      }

      if (!NativeLibrary.TryGetExport(library, "xgs_obstruct", out nint bound))
      {
         failures.Add($"{GameSound.NativeFileName} does not export the obstruction query");
         return;
      }

      query = (delegate* unmanaged<NativeConfig*, NativePoint*, int, NativeResult*, NativeTick*, uint>)bound;
   }

   /// <summary>
   /// Runs the query for the first <paramref name="count"/> points. False when the engine or the
   /// tick refused it; that refusal is counted under its status.
   /// </summary>
   private bool Run(int count, bool developer)
   {
      ObstructionStatus status = VerifyEngine();
      if (status != ObstructionStatus.Ok)
      {
         refusals[(int)status]++;
         return false;
      }

      *tick = default;
      tick->Size = (uint)sizeof(NativeTick);
      // A census rides on a query's hold of the driver lock, and only while someone reads it.
      tick->Census = developer && censusDue ? 1u : 0u;
      tick->Shapes = developer ? shapes : null;
      tick->ShapeCapacity = developer ? InventoryCapacity : 0u;
      long started = Stopwatch.GetTimestamp();
      query(config, points, count, results, tick);
      long took = Stopwatch.GetTimestamp() - started;
      status = (ObstructionStatus)tick->Status;
      if (status != ObstructionStatus.Ok)
      {
         refusals[status < ObstructionStatus.Count ? (int)status : (int)ObstructionStatus.Arguments]++;
         return false;
      }

      lockedTicks++;
      waitTicks += tick->Wait;
      waitMax = Math.Max(waitMax, tick->Wait);
      heldTicks += tick->Held;
      heldMax = Math.Max(heldMax, tick->Held);
      if (tick->Census != 0)
      {
         NoteCensus();
      }

      Vector3? you = objects.LocalPlayer?.Position;
      Vector3 origin = new(tick->Origin[0], tick->Origin[1], tick->Origin[2]);
      if (you is { } player && float.IsFinite(origin.X))
      {
         float offset = Vector3.Distance(origin, player);
         listenerSamples++;
         listenerOffsetSum += offset;
         listenerRiseSum += origin.Y - player.Y;
         listenerOffsetMax = Math.Max(listenerOffsetMax, offset);
      }

      for (int i = 0; i < count; i++)
      {
         NativeResult* result = &results[i];
         if (result->Queried == 0)
         {
            continue;
         }

         int kind = (int)kinds[i];
         queries++;
         kindQueries[kind]++;
         candidateSum += result->Candidates;
         candidateMax = Math.Max(candidateMax, result->Candidates);
         callTicks += result->Ticks;
         callMax = Math.Max(callMax, result->Ticks);
         if (result->Hit != 0)
         {
            hits++;
            kindHits[kind]++;
            ga.Add(result->Ga);
            gb.Add(result->Gb);
            l.Add(result->L);
            lb.Add(result->Lb);
            d.Add(result->D);
            if (result->Gb > result->Ga)
            {
               diffracted++;
            }
         }

         if (developer)
         {
            NoteCandidates(i, result, kind, you);
         }
      }

      if (developer)
      {
         NoteInventory();
      }

      // A whole tick over the budget is a refusal of its own, even though its results stand.
      if (took > config->Budget)
      {
         refusals[(int)ObstructionStatus.Budget]++;
      }

      return true;
   }

   private void NoteCensus()
   {
      var censusStatus = (ObstructionStatus)tick->CensusStatus;
      if (censusStatus != ObstructionStatus.Ok)
      {
         censusRefusals[censusStatus < ObstructionStatus.Count ? (int)censusStatus : (int)ObstructionStatus.Arguments]++;
         return;
      }

      censusDue = false;
      censuses++;
      censusScenes = tick->Scenes;
      censusActive = tick->Active;
      for (int c = 0; c < censusNow.Length; c++)
      {
         censusNow[c] = tick->Objects[c];
         censusMax[c] = Math.Max(censusMax[c], censusNow[c]);
      }
   }

   /// <summary>The stored candidates of one point: their tallies, the first meeting of each, and disagreements.</summary>
   private void NoteCandidates(int point, NativeResult* result, int kind, Vector3? you)
   {
      if (result->Candidates == 0)
      {
         return;
      }

      candidatePoints++;
      uint stored = Math.Min(result->Stored, (uint)Stored);
      candidateRecords += stored;
      candidatesUnrecorded += result->Candidates - stored;
      Vector3 emitter = new(points[point].X, points[point].Y, points[point].Z);
      bool crossedAny = false;
      for (int c = 0; c < stored; c++)
      {
         ulong id = result->Cand[c];
         int shape = result->CandShape[c];
         bool entered = result->CandEnter[c] >= 0;
         if (!tallies.TryGetValue(id, out Tally? tally))
         {
            tally = new Tally { Class = shapeNumbers.TryGetValue(id, out var known) ? known.Class : (uint)Classes };
            tallies[id] = tally;
         }

         tally.Queries++;
         if (entered)
         {
            boxEntered++;
            tally.Entered++;
         }

         if (shape == ShapeUntested)
         {
            untested++;
         }
         else
         {
            if ((shape & ShapeCrosses) != 0)
            {
               crossings++;
               tally.Crossed++;
               crossedAny = true;
            }

            if ((shape & ShapeOriginInside) != 0)
            {
               originInside++;
               tally.OriginInside++;
            }

            if ((shape & ShapeEmitterInside) != 0)
            {
               emitterInside++;
               tally.EmitterInside++;
            }
         }

         if (result->Hit != 0)
         {
            tally.Hits++;
         }

         if (metInZone.Add(id))
         {
            WriteFirstMet(point, kind, emitter, you);
            log.Debug($"[navsound]   {ShapeName(id)}: {ShapeOutcome(shape, result->CandT[c])}");
         }
      }

      // Our own geometry and the game's answer disagree: one line per object and interval.
      bool disagree = crossedAny ? result->Hit == 0 : result->Hit != 0;
      if (!disagree)
      {
         return;
      }

      if (crossedAny)
      {
         crossedNoHit++;
      }
      else
      {
         hitUncrossed++;
      }

      if (disagreedThisInterval.Add(stored > 0 ? result->Cand[0] : 0))
      {
         WriteEvent(crossedAny ? "crossed with no hit" : "hit with nothing crossed", point, kind, emitter, you);
      }
   }

   /// <summary>Numbers the shapes of the last inventory and lists them once each time the set changes.</summary>
   private void NoteInventory()
   {
      uint count = Math.Min(tick->ShapeCount, (uint)InventoryCapacity);
      if (count == 0)
      {
         return;
      }

      ulong signature = 14695981039346656037UL;
      for (int s = 0; s < count; s++)
      {
         signature = Mix(signature, shapes[s].Object);
      }

      if (inventoryLogged && signature == inventorySignature)
      {
         return;
      }

      inventoryLogged = true;
      inventorySignature = signature;
      for (int s = 0; s < count; s++)
      {
         NativeShape* shape = &shapes[s];
         if (!shapeNumbers.ContainsKey(shape->Object))
         {
            shapeNumbers[shape->Object] = (shapeNumbers.Count + 1, shape->Class);
         }

         if (shapeLines >= MaxShapeLines)
         {
            continue;
         }

         shapeLines++;
         log.Debug(string.Create(CultureInfo.InvariantCulture,
            $"[navsound] {ShapeName(shape->Object)} 0x{shape->Object:X}: {(shape->Class < Classes ? ClassNames[shape->Class] : "other")}, scene {shape->Scene}, "
            + $"active {shape->Active}, suspended {shape->Suspended}, group {shape->Group}, gated {shape->Gated}, "
            + $"box {Point(new Vector3(shape->BoxMin[0], shape->BoxMin[1], shape->BoxMin[2]))} to {Point(new Vector3(shape->BoxMax[0], shape->BoxMax[1], shape->BoxMax[2]))}, "
            + $"descriptor {Hex(shape->Descriptor, Math.Min((int)shape->DescriptorBytes, 32))}"));
      }

      if (tick->ShapeTotal > count)
      {
         log.Debug($"[navsound] {tick->ShapeTotal - count} more shapes in this inventory, not listed");
      }
   }

   /// <summary>
   /// Builds every voice's record and hands the set to the game's path. A voice starts from its
   /// unobstructed values (the distance curve's direct gain, its true direction); one with a point
   /// measured this tick, still carrying the same sound, takes the query's result.
   /// </summary>
   private void Apply(int count, bool ran, int elapsed, bool developer)
   {
      for (int voice = 0; voice < MaxPoints; voice++)
      {
         WorldCue cue = injection.PublishedCue(voice);
         NativeVoiceIn record = new() { Id = injection.PublishedKey(voice), Direct = 1 };
         if (cue.Curve is { } curve)
         {
            record.Curve = 1;
            record.Inner = curve.Inner;
            record.Max = curve.Max;
            record.Floor = curve.Floor;
            record.Distance = cue.Distance;
            record.Direct = curve.DirectGain(cue.Distance);
         }

         voiceIn[voice] = record;
      }

      for (int i = 0; ran && i < count; i++)
      {
         int voice = voices[i];
         NativeVoiceIn* input = &voiceIn[voice];
         // The voice moved on to another sound since its point was collected.
         if (keys[i] != input->Id)
         {
            keyMismatches++;
            continue;
         }

         NativeResult* result = &results[i];
         input->Queried = result->Queried;
         input->Hit = result->Hit;
         input->Ga = result->Ga;
         input->L = result->L;
         input->Gb = result->Gb;
         input->Lb = result->Lb;
         input->D = result->D;
         float* point = (float*)&points[i];
         DirectionOf(point, input->Straight);
         bool around = Diffracted(result);
         if (around)
         {
            DirectionOf(result->Alt, input->Diffracted);
         }

         input->Apparent = result->Hit == 0 ? (uint)Apparent.True
            : around && input->Diffracted[3] != 0 ? (uint)Apparent.Diffracted
            : result->Gb > result->Ga ? (uint)Apparent.Unavailable
            : (uint)Apparent.Straight;
      }

      // Without the game's path armed the records would go nowhere.
      if (!gameSound.NavArmed)
      {
         notApplied++;
         return;
      }

      gameSound.NavObstruct(voiceIn, ran ? count : 0, voiceOut);
      if (developer)
      {
         NoteApplied(count, ran);
      }
   }

   /// <summary>A result whose diffracted path has a real diffraction point: finite, and marked in its fourth lane.</summary>
   private static bool Diffracted(NativeResult* result) =>
      result->Hit != 0 && result->Alt[3] != 0
      && float.IsFinite(result->Alt[0]) && float.IsFinite(result->Alt[1]) && float.IsFinite(result->Alt[2]);

   private string EventText(string what, int point, int kind, Vector3 origin, Vector3? you) =>
      $"[navsound] obstruction {what}: point {point} ({(kind >= 0 && kind < KindNames.Length ? KindNames[kind] : "other")}) at {Point(origin)}"
      + (you is { } player ? string.Create(CultureInfo.InvariantCulture, $", you at {Point(player)}, {Vector3.Distance(origin, player):F1} yalms apart") : ", you not in the world")
      + $", territory {territory}";
}
