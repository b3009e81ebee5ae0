// The effective horizontal DPI of the monitor that holds a window, for Util.GetMonitorDPI.
#include <windows.h>
#include <shellscalingapi.h>

extern "C" __declspec(dllexport) unsigned int __cdecl GetMonitorDPI(HWND windowHandle)
{
    HMONITOR monitor = MonitorFromWindow(windowHandle, MONITOR_DEFAULTTONEAREST);
    UINT dpiX = 96;
    UINT dpiY = 96;
    if (FAILED(GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, &dpiX, &dpiY)))
    {
        return 96;
    }
    return dpiX;
}
