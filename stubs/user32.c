/* Stand-in for Windows user32.dll under Mono: only SetProcessDPIAware, which has nothing to do here. */
int SetProcessDPIAware(void) { return 1; }
