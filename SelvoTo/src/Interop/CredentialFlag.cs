using System;

namespace SelvoTo.Interop
{
    /// <summary>
    /// The CREDUIWIN_* flags that the sign-in screen passes with the usage scenario.
    /// </summary>
    [Flags]
    public enum CredentialFlag : uint
    {
        CREDUIWIN_GENERIC = 0x00000001,
        CREDUIWIN_CHECKBOX = 0x00000002,
        CREDUIWIN_AUTHPACKAGE_ONLY = 0x00000010,
        CREDUIWIN_IN_CRED_ONLY = 0x00000020,
        CREDUIWIN_ENUMERATE_ADMINS = 0x00000100,
        CREDUIWIN_ENUMERATE_CURRENT_USER = 0x00000200,
        CREDUIWIN_SECURE_PROMPT = 0x00001000,
        CREDUIWIN_PREPROMPTING = 0x00002000,
        CREDUIWIN_PACK_32_WOW = 0x10000000,
    }
}
