/* Stand-in for dwmapi.dll (the Windows desktop window manager): frame attributes are accepted and
 * have no effect here. */
int DwmSetWindowAttribute(void *window, int attribute, const int *value, int size) { return 0; }
