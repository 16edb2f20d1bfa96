/*
 * Top-level entry that always uninstalls and returns the runner's exit code.
 */
using XivAccess.Setup;

return SetupRunner.Run(SetupAction.Uninstall, args);
