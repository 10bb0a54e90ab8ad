/*
 * Stand-in for the native side of the inPOS register SDK (inposext.dll) and the libraries it loads
 * (QtCore4, QtNetwork4, libeay32): loadable libraries for the 32-bit runtime, so that the program's
 * load probe and the SDK wrapper stand-in (stubs/InposExt.Net) find real files. The register itself
 * is kept by the wrapper stand-in.
 */
#ifdef INPOSEXT
const char *inposext_version(void) { return "stand-in 1.0"; }
#endif
int stub_loaded(void) { return 1; }
