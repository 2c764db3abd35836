/* Stand-in for User32's SetForegroundWindow, which Mono lacks: does nothing and reports success. */
int SetForegroundWindow(void *window) {
  (void)window;
  return 1;
}
