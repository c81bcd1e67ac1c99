/* Stand-in for the one call Fractal makes into Windows' kernel32: Game's [DllImport("kernel32")]
   AllocConsole. On Linux the program is started from a terminal, which is already its console,
   so it only reports success (a Win32 TRUE). The build compiles it to libkernel32.so beside
   Fractal.dll. */
int AllocConsole(void)
{
    return 1;
}
