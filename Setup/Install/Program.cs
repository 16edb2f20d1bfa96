/*
 * Runs the shared setup in install mode with the command-line arguments, and its result becomes
 * the process exit code.
 */
using XivAccess.Setup;

return SetupRunner.Run(SetupAction.Install, args);
