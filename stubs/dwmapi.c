/* Stand-in for Windows' dwmapi.dll, which Mono looks up as libdwmapi.dll.so. There is no desktop
   window manager to give the window a dark frame, so the call answers E_NOTIMPL, which MainForm
   ignores as it ignores any failure of it. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return (int)0x80004001;
}
