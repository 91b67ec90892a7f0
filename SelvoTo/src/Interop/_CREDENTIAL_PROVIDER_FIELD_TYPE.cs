namespace SelvoTo.Interop
{
    /// <summary>
    /// The kind of control a tile field is drawn as. Values map by position to the native field
    /// types, so members must stay in this order starting at zero.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
    {
        CPFT_INVALID,
        CPFT_LARGE_TEXT,
        CPFT_SMALL_TEXT,
        CPFT_COMMAND_LINK,
        CPFT_EDIT_TEXT,
        CPFT_PASSWORD_TEXT,
        CPFT_TILE_IMAGE,
        CPFT_CHECKBOX,
        CPFT_COMBOBOX,
        CPFT_SUBMIT_BUTTON,
    }
}
