/*
 * Registers a COM credential provider that offers an OIDC sign-in view only when an agent is
 * reachable and has usable settings. The host sets the usage scenario and the device user list,
 * then Advise builds the view through Initialize, which asks the agent for managed users and OIDC
 * settings, probes network connectivity and falls back to an inactive view when any check fails.
 * If the agent is unreachable, a background task waits for it, rebuilds the view and signals the
 * host through the stored events sink. Tiles are then counted and created per device user matching
 * a managed user, or as one generic tile when there are no managed users.
 */
namespace SelvoTo.Providers.Oidc;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Interop;
using SelvoToShared;
using SelvoToShared.Security;
using SelvoToShared.Utilities;
using SelvoToShared.Win32;

[ComVisible(true)]
[Guid("246221C6-4A50-4A33-834A-3D8B2EA02DB0")]
[ClassInterface(ClassInterfaceType.None)]
[ProgId("SelvoTo")]
public class CredentialProvider : ICredentialProvider, ICredentialProviderSetUserArray
{
    /// <summary>
    /// Shared inactive view; after Initialize it is null exactly when an active view was built, and
    /// GetCredentialCount reports zero tiles whenever it is set.
    /// </summary>
    public static CredentialView NotActive;
    protected CredentialView view;
    protected _CREDENTIAL_PROVIDER_USAGE_SCENARIO providerUsageScenario;
    protected List<ICredentialProviderUser> deviceUsers;
    protected List<MANAGED_USER> managedUsers = new List<MANAGED_USER>();
    /// <summary>
    /// Positions in deviceUsers that get tiles, rebuilt by each GetCredentialCount; GetCredentialAt
    /// maps a tile index to an entry here.
    /// </summary>
    protected List<int> boundUsers = new List<int>();
    protected INetwork network;

    private ICredentialProviderEvents events;
    private IntPtr eventsUnknown;
    private ulong adviseContext;
    private uint providerUsageScenarioFlags;
    private readonly uint CREDENTIAL_PROVIDER_NO_DEFAULT = 0xFFFFFFFE;

    public CredentialProvider() : base()
    {
        this.network = new Network();
    }

    /// <summary>
    /// Resets NotActive, loads managed users from the agent, then either starts the background wait
    /// or updates account tiles. The || chain short-circuits, so the network probe and the
    /// configuration fetch run only while earlier checks pass; any failing check returns the
    /// inactive view.
    /// </summary>
    protected CredentialView Initialize(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
    {
        var flags = (CredentialFlag)dwFlags;
        Logger.Write($"cpus: {cpus}; dwFlags: {flags}");
        CredentialProvider.NotActive = null;

        var handler = new AgentHandler();
        var connected = false;
        this.managedUsers = handler.GetManagedUsers(ref connected);
        Logger.Write($"connected: {connected}");
        if (!connected)
        {
            // Runs on a thread-pool thread so the host isn't blocked while the agent is retried.
            Task.Run(() => this.CheckForAgentGrpcServer());
        }
        else
        {
            UpdateDefaultTileForManagedUsers();
        }

        // Connectivity is probed against a public HTTPS address.
        if (!IsSupportedScenario(cpus) || this.network.IsOffline("https://google.com") || !connected
            || !IsWindowsConfigurationSupported(handler))
        {
            Logger.Write("Turning off because not supported");
            if (CredentialProvider.NotActive == null)
            {
                CredentialProvider.NotActive = new CredentialView(false, cpus);
            }

            return CredentialProvider.NotActive;
        }

        Logger.Write("create active oidc view");
        var oidcView = new CredentialView(active: true, cpus);

        // The active view gets its fields and the welcome screen before the host reads any
        // descriptors.
        oidcView.Initialize();
        oidcView.SetView(ScreenView.LoginWelcome, null, null, string.Empty);

        return oidcView;
    }

    /// <summary>
    /// For each managed user, loads the matching Windows account through the registry handler and
    /// sets its default tile picture; the managed name is passed as both Load arguments.
    /// </summary>
    private void UpdateDefaultTileForManagedUsers()
    {
        Logger.Write("Checking user tiles");
        var registry = new RegistryHandler();

        foreach (var managedUser in this.managedUsers)
        {
            var windowsUser = new WindowsUser(null,
                registry);
            windowsUser.Load(managedUser.Name, managedUser.Name);
            windowsUser.SetDefaultTile(WindowTiles.Calvolor);
        }
    }

    /// <summary>
    /// Blocks in the retrying configuration fetch, then, only if an events sink is still held,
    /// reloads managed users, rebuilds this.view and raises CredentialsChanged so the host
    /// enumerates tiles again.
    /// </summary>
    protected void CheckForAgentGrpcServer()
    {
        Logger.Write();
        var handler = new AgentHandler();
        var isConnected = false;
        handler.GetOIDCConfigurationWithRetries(400, 1, ref isConnected);

        if (this.events != null)
        {
            Logger.Write("Connected to GRPC Server");
            this.managedUsers = handler.GetManagedUsers(ref isConnected);
            UpdateDefaultTileForManagedUsers();
            this.view = this.Initialize(this.providerUsageScenario, this.providerUsageScenarioFlags);
            this.events.CredentialsChanged(this.adviseContext);
        }
    }

    /// <summary>
    /// NotActive is replaced with a fresh inactive view before the scenario check; scenario and
    /// flags are stored only when supported, for the later Initialize calls.
    /// </summary>
    public virtual int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
    {
        Logger.Write("SetUsageScenario");
        CredentialProvider.NotActive = new CredentialView(false, cpus);
        if (!CredentialProvider.IsSupportedScenario(cpus))
        {
            Logger.Write("not supported");
            return Constants.E_NOTIMPL;
        }

        this.providerUsageScenario = cpus;
        this.providerUsageScenarioFlags = dwFlags;
        return Constants.S_OK;
    }

    public virtual int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
    {
        Logger.Write($"ulAuthenticationPackage: {pcpcs.ulAuthenticationPackage}");
        return Constants.S_OK;
    }

    /// <summary>
    /// A null sink is allowed: the view is still built but no background refresh can be signalled.
    /// The result mirrors whether Initialize produced an active view.
    /// </summary>
    public virtual int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
    {
        Logger.Write($"upAdviseContext: {upAdviseContext}");
        if (pcpe != null)
        {
            this.events = pcpe;
            this.adviseContext = upAdviseContext;
            // Takes a COM reference, released in UnAdvise, so the events sink stays alive for the
            // background refresh.
            this.eventsUnknown = Marshal.GetIUnknownForObject(pcpe);
        }

        this.view = this.Initialize(this.providerUsageScenario, this.providerUsageScenarioFlags);

        if (this.view.Active)
        {
            return Constants.S_OK;
        }
        else
        {
            return Constants.E_NOTIMPL;
        }
    }

    /// <summary>
    /// Handed to every credential so it can make the host re-enumerate tiles.
    /// </summary>
    public virtual void RefreshProvider()
    {
        this.events?.CredentialsChanged(this.adviseContext);
    }

    /// <summary>
    /// Once events is null, a pending background check skips its refresh.
    /// </summary>
    public virtual int UnAdvise()
    {
        Logger.Write(string.Empty);
        PInvoke.SetNormalCursor();
        PInvoke.FreeCursorHandles();
        if (this.events != null)
        {
            Marshal.Release(this.eventsUnknown);
            this.events = null;
        }

        return Constants.S_OK;
    }

    public virtual int GetFieldDescriptorCount(out uint pdwCount)
    {
        Logger.Write(string.Empty);
        // Reads this.view, so it relies on Advise having built the view.
        pdwCount = (uint)this.view.DescriptorCount;
        Logger.Write("Returning field count: " + pdwCount);
        return Constants.S_OK;
    }

    /// <summary>
    /// An index past the view's fields yields E_INVALIDARG.
    /// </summary>
    public virtual int GetFieldDescriptorAt(uint dwIndex, [Out] nint ppcpfd)
    {
        if (this.view.GetField((int)dwIndex, ppcpfd))
        {
            return Constants.S_OK;
        }

        return Constants.E_INVALIDARG;
    }

    /// <summary>
    /// Needs deviceUsers from SetUserArray. When active with managed users, a device user counts
    /// only if its SID resolves to a name matching, ignoring case, a managed user whose Source is
    /// 2; e.g. device users [alice, bob, carol] with managed bob give boundUsers [1] and a count of
    /// 1. Active with no managed users gives one generic tile; inactive gives zero.
    /// </summary>
    public virtual int GetCredentialCount(
        out uint pdwCount,
        out uint pdwDefault,
        out int pbAutoLogonWithDefault)
    {
        Logger.Write();
        Logger.Write($"managed users: {this.managedUsers.Count()}");
        Logger.Write($"device users: {this.deviceUsers.Count()}");
        this.boundUsers.Clear();
        var users = 0;
        if (CredentialProvider.NotActive == null)
        {
            if (this.managedUsers.Any())
            {
                var index = 0;
                foreach (var user in this.deviceUsers)
                {
                    user.GetSid(out var sid);

                    var name = WindowsUser.GetNameFromSid(sid);
                    if (this.managedUsers.Any(x => x.Source == 2
                        && x.Name.Equals(name.Username, StringComparison.OrdinalIgnoreCase)))
                    {
                        users++;
                        this.boundUsers.Add(index);
                    }

                    ++index;
                }
            }
            else
            {
                users = 1;
            }
        }

        Logger.Write($"bound users: {users}");
        pdwCount = (uint)users;
        pdwDefault = this.CREDENTIAL_PROVIDER_NO_DEFAULT;
        pbAutoLogonWithDefault = Constants.FALSE;

        return Constants.S_OK;
    }

    /// <summary>
    /// With no bound users every index gets a GenericCredentialController; otherwise dwIndex picks
    /// a boundUsers entry, and that device user's SID goes to a UserCredentialController, so in the
    /// example above index 0 maps to bob at position 1. The view caches by dwIndex, so repeated
    /// calls return the same object.
    /// </summary>
    public virtual int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
    {
        Logger.Write("dwIndex: " + dwIndex);
        if (!this.boundUsers.Any())
        {
            Logger.Write("Creating generic controller");
            ppcpc = this.view.CreateCredential<GenericCredentialController>(
                (int)dwIndex,
                this.RefreshProvider);
        }
        else
        {
            var userIndex = this.boundUsers[(int)dwIndex];
            this.deviceUsers[userIndex].GetSid(out var sid);
            Logger.Write("Creating user controller");
            ppcpc = (ICredentialProviderCredential2)this.view.CreateCredential<UserCredentialController>(
                (int)dwIndex,
                this.RefreshProvider,
                sid);
        }

        return Constants.S_OK;
    }

    public virtual _CREDENTIAL_PROVIDER_USAGE_SCENARIO GetUsage()
    {
        return this.providerUsageScenario;
    }

    /// <summary>
    /// Replaces the device list with every user the host supplies, in host order; boundUsers and
    /// GetUserSid index these positions.
    /// </summary>
    public virtual int SetUserArray(ICredentialProviderUserArray users)
    {
        this.deviceUsers = new List<ICredentialProviderUser>();
        users.GetCount(out var userCount);
        users.GetAccountOptions(out var userOptions);
        Logger.Write($"count: {userCount}; options: {userOptions}");

        for (uint index = 0; index < userCount; index++)
        {
            users.GetAt(index, out var user);
            user.GetProviderID(out var userProvider);
            user.GetSid(out var userSid);
            this.deviceUsers.Add(user);

            Logger.Write($"providerId: {userProvider}; sid: {userSid}");
        }

        return Constants.S_OK;
    }

    /// <summary>
    /// With 3 device users, indexes 0–2 return that user's SID, 3 (one past the end) returns an
    /// empty string and 4 or more return null.
    /// </summary>
    public virtual string GetUserSid(int dwIndex)
    {
        Logger.Write();
        Logger.Write($"count: {this.deviceUsers.Count()}");
        if (dwIndex == this.deviceUsers.Count)
        {
            return "";
        }
        else if (this.deviceUsers.Count < dwIndex + 1)
        {
            return null;
        }

        Logger.Write("getting sid from provided users");
        this.deviceUsers[dwIndex].GetSid(out var sid);
        return sid;
    }

    /// <summary>
    /// Supported only when the agent's OIDC settings have a non-empty authentication URL, token URL
    /// and client ID.
    /// </summary>
    private bool IsWindowsConfigurationSupported(IAgentHandler agentHandler)
    {
        Logger.Write();
        var isConnected = false;
        var oidcConfig = agentHandler.GetOIDCConfiguration(ref isConnected);
        var res = !(string.IsNullOrEmpty(oidcConfig.AuthenticationUrl)
                    || string.IsNullOrEmpty(oidcConfig.TokenUrl)
                    || string.IsNullOrEmpty(oidcConfig.ClientId));
        Logger.Write($"window configuration is supported {res}");

        return res;
    }

    /// <summary>
    /// CredUI, logon and unlock are accepted; PLAP, invalid and any other scenario are rejected.
    /// </summary>
    private static bool IsSupportedScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
    {
        switch (cpus)
        {
            case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                return true;
            case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
            case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                return true;
            case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
            case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
            default:
                return false;
        }
    }
}
