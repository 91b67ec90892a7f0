/*
 * Implements the per-tile side of a Windows credential provider: the host calls these
 * HRESULT-returning entry points, and field reads and writes are forwarded by field ID to the
 * shared CredentialView, which owns the descriptors and their values. Derived controllers supply
 * status handling and screen switching through the abstract members and may override any virtual
 * entry point. The base versions log the call and return defaults, and report E_NOTIMPL for the
 * checkbox and combo box members and UnAdvise. Advise keeps the events sink for later use, and the
 * tile image is loaded once and cached.
 */
namespace SelvoTo.Providers.Oidc;

using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Interop;
using SelvoToShared.Security;
using SelvoToShared;

public abstract class CredentialControllerBase
{
    /// <summary>
    /// Every field method below dereferences this, so it must be assigned before the host queries
    /// fields.
    /// </summary>
    protected CredentialView view;
    /// <summary>
    /// Cached tile image; stays null until GetBitmapValue first loads it successfully.
    /// </summary>
    protected Bitmap activeTile;
    protected ICredentialProviderCredentialEvents events;
    protected JwtUser currentJwtUser;
    protected string sid;

    protected IAuthenticationHandler AuthenticationHandler { get; set; }

    public CredentialControllerBase(string sid)
    {
        this.sid = sid;
    }

    protected abstract void ClearStatus();

    protected abstract void SetStatus(string status);

    protected abstract void ShowView(ScreenView displayView, string status);

    /// <summary>
    /// Stores the sink so later status changes can reach the host; the Events2 check only logs, and
    /// both kinds are stored the same way.
    /// </summary>
    public virtual int Advise(ICredentialProviderCredentialEvents pcpce)
    {
        Logger.Write(string.Empty);
        this.events = pcpce;
        if (pcpce is ICredentialProviderCredentialEvents2)
        {
            Logger.Write("pcpce is ICredentialProviderCredentialEvents2");

        }

        return Constants.S_OK;
    }

    public virtual int UnAdvise()
    {
        Logger.Write(string.Empty);
        return Constants.E_NOTIMPL;
    }

    /// <summary>
    /// Always reports no auto-logon on selection, so the user has to submit the tile.
    /// </summary>
    public virtual int SetSelected(out int pbAutoLogon)
    {
        Logger.Write(string.Empty);
        pbAutoLogon = Constants.FALSE;
        return Constants.S_OK;
    }

    /// <summary>
    /// Leaving a tile clears any status text a derived controller has shown on it.
    /// </summary>
    public virtual int SetDeselected()
    {
        Logger.Write(string.Empty);
        this.ClearStatus();
        return Constants.S_OK;
    }

    /// <summary>
    /// The interactive state comes from the view, which always reports CPFIS_NONE.
    /// </summary>
    public virtual int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
    {
        this.view.GetFieldState((int)dwFieldID, out pcpfs, out pcpfis);
        return Constants.S_OK;
    }

    public virtual int GetStringValue(uint dwFieldID, out string ppsz)
    {
        Logger.Write("dwFieldID: " + dwFieldID);
        ppsz = this.view.GetValue((int)dwFieldID);
        return Constants.S_OK;
    }

    /// <summary>
    /// Loads the tile image lazily and hands the host a new GDI bitmap handle built from it on each
    /// call; a load failure is only logged, and with no cached image the handle is zero while the
    /// call still returns S_OK.
    /// </summary>
    public virtual int GetBitmapValue(uint dwFieldID, out nint phbmp)
    {
        Logger.Write("dwFieldID: " + dwFieldID);
        try
        {
            this.TryLoadUserIcon();
        }
        catch (Exception ex)
        {
            Logger.Write("Error: " + ex);
        }

        phbmp = this.activeTile?.GetHbitmap() ?? IntPtr.Zero;
        return Constants.S_OK;
    }

    private void TryLoadUserIcon()
    {
        if (this.activeTile == null)
        {
            // Manifest resource name; it must match the embedded resource's namespace-qualified
            // name, or no stream is found and the load fails.
            string logoPath = "SelvoTo.Resources.jc-noradius.png";
            Stream imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(logoPath);
            this.activeTile = (Bitmap)Image.FromStream(imageStream);

        }
    }
    public virtual int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
    {
        Logger.Write("dwFieldID: " + dwFieldID);
        pbChecked = Constants.FALSE;
        ppszLabel = string.Empty;
        return Constants.E_NOTIMPL;
    }

    public virtual int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
    {
        Logger.Write("dwFieldID: " + dwFieldID);
        // A field ID beyond the view's descriptors yields no descriptor, so the button is then
        // placed next to field 0.
        pdwAdjacentTo = (uint?)this.view.GetDescriptor((int)dwFieldID)?.AdjacentFieldId ?? 0;
        return Constants.S_OK;
    }

    public virtual int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
    {
        Logger.Write("dwFieldID: " + dwFieldID);
        pcItems = 0;
        pdwSelectedItem = 0;
        return Constants.E_NOTIMPL;
    }

    public virtual int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
    {
        Logger.Write($"dwFieldID: {dwFieldID}; dwItem: {dwItem}");
        ppszItem = string.Empty;
        return Constants.E_NOTIMPL;
    }

    public virtual int SetStringValue(uint dwFieldID, string psz)
    {
        this.view.SetValue((int)dwFieldID, psz);
        return Constants.S_OK;
    }

    public virtual int SetCheckboxValue(uint dwFieldID, int bChecked)
    {
        Logger.Write($"dwFieldID: {dwFieldID}; bChecked: {bChecked}");
        return Constants.E_NOTIMPL;
    }

    public virtual int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
    {
        Logger.Write($"dwFieldID: {dwFieldID}; dwSelectedItem: {dwSelectedItem}");
        return Constants.E_NOTIMPL;
    }

    /// <summary>
    /// Treats dest as the address of a string pointer: the value is copied into newly allocated COM
    /// task memory and that block's address is written at dest, so the receiver gets the string and
    /// its allocation.
    /// </summary>
    protected void WriteStringAddrToPtr(nint dest, string value)
    {
        nint ptr = Marshal.StringToCoTaskMemAuto(value);
        Marshal.Copy(new nint[] { ptr }, 0, dest, 1);
    }

    public virtual int CommandLinkClicked(uint dwFieldID)
    {
        Logger.Write("Command linked clicked");
        Logger.Write("dwFieldID: " + dwFieldID);
        return Constants.S_OK;
    }

    /// <summary>
    /// The base answer tells the host no credential is ready and serialization is not finished;
    /// controllers that actually log on have to override this.
    /// </summary>
    public virtual int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [Out] nint ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
    {
        Logger.Write(string.Empty);
        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
        pcpcs = default;
        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
        return Constants.S_OK;
    }

    public virtual int ReportResult(int ntsStatus, int ntsSubstatus, nint ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
    {
        Logger.Write($"ntsStatus: {ntsStatus}; ntsSubstatus: {ntsSubstatus}");
        // Hands back an empty status string instead of leaving the out pointer unset.
        this.WriteStringAddrToPtr(ppszOptionalStatusText, string.Empty);
        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
        return Constants.S_OK;
    }
}
