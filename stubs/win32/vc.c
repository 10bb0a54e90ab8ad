/* Stand-in for a Visual C++ x86 runtime DLL (msvcr100, msvcp100, msvcr120): a loadable library that
 * the program's load probe finds by name on the 32-bit runtime's library path, as Windows would. */
int stub_loaded(void) { return 1; }
