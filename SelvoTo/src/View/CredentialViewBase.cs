/*
 * Holds a credential screen's ordered field descriptors and the credential objects created for it,
 * addressed by field ID and credential index. Field IDs are list positions, so the order of
 * AddField calls fixes each field's ID, and an inactive view refuses fields and reports zero
 * descriptors. Derived views fill the fields in Initialize and define how status is cleared.
 */
namespace SelvoTo.View;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Interop;
using SelvoToShared;

public abstract class CredentialViewBase<D>
    where D : ElementDescriptorBase
{
    protected readonly List<D> fields = new List<D>();
    protected readonly Dictionary<int, ICredentialProviderCredential> credentials = new Dictionary<int, ICredentialProviderCredential>();

    public CredentialViewBase(bool active, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage)
    {
        this.Active = active;
        this.Usage = usage;
    }

    public bool Active { get; set; }

    public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage { get; private set; }

    public int DescriptorCount
    {
        get
        {
            return this.fields.Count;
        }
    }
    /// <summary>
    /// Defaults of one credential, defaulting to index 0, for derived views to override.
    /// </summary>
    public virtual int CredentialCount { get => 1; }
    public virtual int DefaultCredential { get => 0; }

    public abstract void Initialize();

    /// <summary>
    /// Returns null for an index at or beyond the field count instead of throwing.
    /// </summary>
    public virtual D GetDescriptor(int dwIndex)
    {
        if (this.fields.Count <= dwIndex)
        {
            return null;
        }

        return this.fields[dwIndex];
    }

    /// <summary>
    /// The descriptor's current State is snapshotted as its DefaultState when added.
    /// </summary>
    public virtual void AddField(D descriptor)
    {
        if (!this.Active)
        {
            throw new NotSupportedException();
        }

        descriptor.DefaultState = descriptor.State;
        this.fields.Add(descriptor);
    }

    /// <summary>
    /// Copies the descriptor struct into a newly allocated unmanaged block and writes that block's
    /// address into ppcpfd; the block isn't freed here, so it passes to the receiver. An
    /// out-of-range index returns false without allocating.
    /// </summary>
    public virtual bool GetField(int dwIndex, [Out] nint ppcpfd)
    {
        if (dwIndex >= this.fields.Count)
        {
            return false;
        }

        var singleField = this.fields[dwIndex];
        var ptrToStructure = Marshal.AllocHGlobal(Marshal.SizeOf(singleField.Descriptor));
        Marshal.StructureToPtr(singleField.Descriptor, ptrToStructure, false);
        Marshal.StructureToPtr<nint>(ptrToStructure, ppcpfd, false);

        return true;
    }

    /// <summary>
    /// Value is cast to string, so a field holding another type throws InvalidCastException; null
    /// passes through.
    /// </summary>
    public string GetValue(int dwFieldId)
    {
        return (string)this.fields[dwFieldId].Value;
    }

    public void SetValue(int dwFieldId, string val)
    {
        this.fields[dwFieldId].Value = val;
    }

    public void GetFieldState(int dwFieldId, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
    {
        var fd = this.fields[dwFieldId];
        pcpfs = fd.State;
        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
    }

    /// <summary>
    /// Returns the cached credential for dwIndex when present, so sid matters only on first
    /// creation. Otherwise T is built by reflection with (view, refresh) or, for a non-empty sid,
    /// (view, refresh, sid), so T needs the matching public constructor.
    /// </summary>
    public virtual ICredentialProviderCredential CreateCredential<T>(int dwIndex, Action refreshContext, string sid = null)
    {
        Logger.Write(string.Empty);
        if (this.credentials.TryGetValue(dwIndex, out var credential))
        {
            Logger.Write("Returning existing credential.");
            return credential;
        }

        if (string.IsNullOrEmpty(sid))
        {
            Logger.Write("adding ICredentialProviderCredential");
            credential = (ICredentialProviderCredential)Activator.CreateInstance(typeof(T), this, refreshContext);
        }
        else
        {
            Logger.Write("adding ICredentialProviderCredential2");
            credential = (ICredentialProviderCredential)Activator.CreateInstance(typeof(T), this, refreshContext, sid);
        }

        this.credentials[dwIndex] = credential;
        Logger.Write("Returning new credential.");
        return credential;
    }

    public abstract void ClearStatus(ICredentialProviderCredential cpc, ICredentialProviderCredentialEvents events);
}
