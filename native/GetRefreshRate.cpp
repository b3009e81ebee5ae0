// The refresh rate of the current display mode, in Hz, for Util.GetRefreshRate.
#include <windows.h>

extern "C" __declspec(dllexport) unsigned int __cdecl GetRefreshRate()
{
    DEVMODE mode = {};
    mode.dmSize = sizeof(mode);
    if (!EnumDisplaySettings(NULL, ENUM_CURRENT_SETTINGS, &mode))
    {
        return 0;
    }
    return mode.dmDisplayFrequency;
}
