namespace SelvoTo.Interop
{
    /// <summary>
    /// Values map by position to the native usage scenarios, so members must stay in this order
    /// starting at zero.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        CPUS_INVALID,
        CPUS_LOGON,
        CPUS_UNLOCK_WORKSTATION,
        CPUS_CHANGE_PASSWORD,
        CPUS_CREDUI,
        CPUS_PLAP,
    };

    // These control the display options of tiles in the Windows credential provider UI.
    // This differs from the field descriptions we use in that we can specify different options for different states of the UI such as when the tiles are deselected.
    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        CPFS_HIDDEN = 0, // Hidden in both selected and deselected tiles.
        CPFS_DISPLAY_IN_SELECTED_TILE = 1, // Displayed only in selected tile.
        CPFS_DISPLAY_IN_DESELECTED_TILE = 2, // Displayed only in deselected tile.
        CPFS_DISPLAY_IN_BOTH = 3, // Display in both selected and deselected tiles.
    };

    /// <summary>
    /// Numeric values must match the native status icon constants because they are passed across
    /// the interop boundary.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE    = 0,
        CPSI_ERROR   = 1,
        CPSI_WARNING = 2,
        CPSI_SUCCESS = 3,
    };

    /// <summary>
    /// Values cross into native code as the result of a serialization call, so they must not be
    /// renumbered.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
    {
        CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,
        CPGSR_NO_CREDENTIAL_FINISHED = 1,
        CPGSR_RETURN_CREDENTIAL_FINISHED = 2,
        CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3,
    };

}
