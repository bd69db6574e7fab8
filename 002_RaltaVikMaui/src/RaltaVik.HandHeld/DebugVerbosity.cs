namespace RaltaVik.HandHeld;

// Names the enhanced-mode files use for the bits of DeviceDriver.debugVerbosity (Errors 1, Overview 2, Detailed 4, Debug 8).
public static class DebugVerbosity
{
    public const uint CMD_TIMEOUT_VALUE = 1, THREAD_MSGS = 2, HH_DATA_COMMS = 4;
}

public enum DebugVerbositySettings : uint { DebugCritical = 1, DebugBasic = 2, DebugVerbose = 8 }

public static class DebugBits
{
    public enum Mask : uint { handHeldErrorMessage = 1, pageNavigation = 2, enhancedModeComms = 4, detail = 8 }
}
