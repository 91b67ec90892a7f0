/*
 * Builds the sign-in tile's field list and switches which fields the tile shows. Initialize adds
 * the fields in a fixed order. After that, SetView records the screen in CurrentView, rewrites the
 * error label through SetStatus, and calls SetVisibility with a mask of ControlType flags.
 * SetVisibility shows each non-Default field whose type is in the mask in the selected tile and
 * hides the rest. SetStatus and SetVisibility only notify the UI when both the credential and the
 * events sink are non-null. GetFieldIndexWithTag turns a ControlType back into a field ID so
 * callers can read the field values.
 */
using SelvoToShared;
using SelvoTo.Interop;
using SelvoTo.View;
using System;
using System.Linq;

namespace SelvoTo.Providers.Oidc
{
    /// <summary>
    /// Field list for the tile. Each dwFieldID is set from fields.Count before the field is added,
    /// so a field's ID always equals its position in the list.
    /// </summary>
    public class CredentialView: CredentialViewBase<ElementDescriptor>
    {
        public const string PASSWORD = "password";
        /// <summary>
        /// Stored as the Tag of the PIN and PIN confirm fields. GetFieldIndexWithTag matches on
        /// ControlType, not on these Tag strings.
        /// </summary>
        public const string PIN = "pin";
        public const string PIN_CONFIRM = "pinconfirm";

        /// <summary>
        /// Set by every SetView call, including for views that reach the default case and change no
        /// visibility.
        /// </summary>
        public ScreenView CurrentView { get; set; }

        /// <summary>
        /// No fields are added here. Initialize builds them, so lookups and status updates find
        /// nothing until it has run.
        /// </summary>
        public CredentialView(bool active, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage)
            : base(active, usage)
        { }

        /// <summary>
        /// The order of the AddField calls fixes each field ID. Inserting a field or moving one
        /// shifts every ID after it.
        /// </summary>
        public override void Initialize()
        {
            // Gets ID 0. Its ControlType is Default, so SetVisibility never changes its state. A
            // lookup with no match also returns this field's ID.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Default,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                    pszLabel = "Icon",
                    guidFieldType = new Guid("2d837775-f6cd-464e-a745-482fd0b47493")
                },
            });
            // Gets ID 1, and the next field gets ID 2. Both are Default and shown only on the
            // deselected tile, so no screen change hides them.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Default,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE,
                Value = Language.MELNOBEXSignInWithCalvoLor,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    pszLabel = Language.MELNOBEXLogin,
                },
            });
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Default,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE,
                Value = "CalvoLor",
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    pszLabel = Language.MELNOBEX,
                },
            });
            // Gets ID 3. Only the LoginWelcome mask includes LoginCommandLink, so every other
            // screen hides the link.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.LoginCommandLink,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Value = Language.MELNOBEXClickHere,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK,
                    pszLabel = Language.MELNOBEXClickHere,
                    guidFieldType = new Guid("7A2A5AC1-408D-408D-A8E7-A5D56FEF12C0")
                },
            });
            // Gets ID 4. It starts hidden with empty text. Every view that shows Status1 writes
            // its text first.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Status1,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN,
                Value = "",
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    pszLabel = "",
                },
            });
            // Gets ID 5. The NonFederatedLocalAccount and FederatedLocalAccountPassword masks both
            // include Password.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Password,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                    pszLabel = Language.MELNOBEXPassword,
                    guidFieldType = new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827")
                },
            });
            // Gets ID 6. Of the screens, only FederatedLocalAccountPassword includes
            // PasswordConfirm. NonFederatedLocalAccount shows the password field without it.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.PasswordConfirm,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                    pszLabel = Language.MELNOBEXPasswordConfirm,
                    guidFieldType = new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827")
                },
            });
            // Gets ID 7. Its starting text equals the message NonFederatedLocalAccount writes to
            // Status2. NonFederatedLocalAccount is the only view whose mask shows it.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Status2,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Value = Language.MELNOBEXPinDescription,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    pszLabel = Language.MELNOBEX
                },
            });
            // Gets ID 8, so GetFieldIndexWithTag(ControlType.Pin) returns 8.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Pin,
                Tag = PIN,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                    pszLabel = Language.MELNOBEXCreatePIN,
                    guidFieldType = new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827")
                },
            });
            // Gets ID 9. That is the value fields.Count - 1 gives the submit button's
            // AdjacentFieldId.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.PinConfirm,
                Tag = PIN_CONFIRM,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                    pszLabel = Language.MELNOBEXConfirmPIN,
                    guidFieldType = new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827")
                },
            });
            // AdjacentFieldId is read before this field is added. It is the PIN confirm field, so
            // the submit button sits next to it.
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Submit,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Value = Language.MELNOBEXSubmit,
                AdjacentFieldId = fields.Count - 1,
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON,
                    pszLabel = Language.MELNOBEXSubmit,
                    guidFieldType = new Guid("d68c905f-6cc8-469f-8606-b0dede9f2f9a")
                },
            });

            /* show processing/error label at the end of the tile */
            AddField(new ElementDescriptor()
            {
                ControlType = ControlType.Error,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                Value = "",
                Descriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                {
                    dwFieldID = Convert.ToUInt32(fields.Count),
                    cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                    pszLabel = "",
                },
            });
        }

        /// <summary>
        /// Despite the name, this matches on ControlType and returns the matched field's dwFieldID.
        /// For example, ControlType.PinConfirm gives 9 and ControlType.Submit gives 10.
        /// </summary>
        public uint GetFieldIndexWithTag(ControlType controlType)
        {
            Logger.Write("");

            // Takes the first field with this ControlType. If there is no match it returns 0,
            // which is the tile image field, not an error.
            ElementDescriptor element = fields.Where(x => x.ControlType == controlType).FirstOrDefault();
            if (element != null)
            {
                // Returns the stored descriptor ID, not the list index. The two are the same
                // because Initialize numbers fields by position.
                return element.Descriptor.dwFieldID;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Switches the tile to a screen. The error label is overwritten with the given status
        /// (blank by default) before the visibility changes, so no old message stays on screen.
        /// </summary>
        public void SetView(ScreenView view, Interop.ICredentialProviderCredential cpc, Interop.ICredentialProviderCredentialEvents events, string status = "")
        {
            Logger.Write("");
            Logger.Write($"view: {view} with message: {status}");

            CurrentView = view;
            // This runs even for views with no case, so an unknown view still replaces the error
            // text.
            SetStatus(cpc, events, status, ControlType.Error);

            switch (view)
            {
                case ScreenView.LoginWelcome:
                    // Shows field 3 and the error field 11 and hides fields 4 to 10. Fields 0 to 2
                    // keep their Default state.
                    SetVisibility(cpc: cpc, events: events, visibleControlTypes: ControlType.LoginCommandLink | ControlType.Error);
                    break;

                case ScreenView.BeforeWebLoginWait:
                    // Only the error field stays in the selected tile, so the status passed to
                    // SetView is the only text shown while waiting.
                    SetVisibility(cpc: cpc, events: events, visibleControlTypes: ControlType.Error);
                    break;

                case ScreenView.AfterWebLoginWait:
                    // Uses the same mask as BeforeWebLoginWait. The two views differ only in the
                    // value stored in CurrentView and the status text the caller passes.
                    SetVisibility(cpc: cpc, events: events, visibleControlTypes: ControlType.Error);
                    break;

                case ScreenView.NonFederatedLocalAccount:
                    // Status1 and Status2 are set before they are made visible, so they do not
                    // first appear with stale text.
                    SetStatus(cpc: cpc, events: events, message: Language.MELNOBEXPinSetup, controlType: ControlType.Status1);
                    SetStatus(cpc: cpc, events: events, message: Language.MELNOBEXPinDescription, controlType: ControlType.Status2);
                    // Shows fields 4, 5, 7, 8, 9, 10 and 11. Fields 3 and 6 are hidden, so there
                    // is no password confirm here.
                    SetVisibility(cpc: cpc, events: events, visibleControlTypes: ControlType.Password | ControlType.Pin | ControlType.PinConfirm | ControlType.Status1 | ControlType.Status2 | ControlType.Submit | ControlType.Error);
                    break;

                case ScreenView.FederatedLocalAccountPassword:
                    // Only Status1 is written. Status2 keeps whatever text it last had, but this
                    // mask hides it.
                    SetStatus(cpc: cpc, events: events, message: Language.MELNOBEXPasswordSetup, controlType: ControlType.Status1);
                    // Shows fields 4, 5, 6, 10 and 11 and hides the PIN fields 8 and 9 and
                    // Status2.
                    SetVisibility(cpc: cpc, events: events, visibleControlTypes: ControlType.Password | ControlType.PasswordConfirm | ControlType.Status1 | ControlType.Submit | ControlType.Error);
                    break;

                case ScreenView.FederatedLocalAccountPin:
                    SetStatus(cpc: cpc, events: events, message: Language.MELNOBEXFederatedPinSetup, controlType: ControlType.Status1);
                    // Shows fields 4, 8, 9, 10 and 11 and hides both password fields.
                    SetVisibility(cpc: cpc, events: events, visibleControlTypes: ControlType.Pin | ControlType.PinConfirm | ControlType.Status1 | ControlType.Submit | ControlType.Error);
                    break;

                // Unknown views only update CurrentView and the error text. Visibility stays as it
                // was.
                default:
                    break;
            }
        }

        /// <summary>
        /// Every non-Default field is set either to shown in the selected tile or to hidden, with
        /// no other state. For example, the LoginWelcome mask leaves only fields 3 and 11 visible
        /// among IDs 3 to 11.
        /// </summary>
        public void SetVisibility(ControlType visibleControlTypes, Interop.ICredentialProviderCredential cpc, Interop.ICredentialProviderCredentialEvents events)
        {
            Logger.Write("");
            try
            {
                // Passes the loop index as the field ID, which relies on IDs matching list
                // positions.
                for (int i = 0; i < fields.Count; i++)
                {
                    // Fields with ControlType.Default keep their state.
                    if (fields[i].ControlType != ControlType.Default)
                    {
                        // Visibility is decided by HasFlag on the combined mask, so ControlType
                        // values must be distinct bit flags.
                        fields[i].State = visibleControlTypes.HasFlag(fields[i].ControlType) ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        // With no events sink, only the stored State changes. The UI picks it up
                        // when it next reads the fields.
                        if (cpc != null && events != null)
                        {
                            // The int index is cast to uint for the COM call. The cast is valid
                            // because the field count starts at zero and only grows.
                            events.SetFieldState(cpc, (uint)i, fields[i].State);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the visibility change may stop part way
                // through the fields.
                Logger.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Same as SetStatus with an empty message on the error field. Without a credential and
        /// events sink it changes nothing.
        /// </summary>
        public override void ClearStatus(Interop.ICredentialProviderCredential cpc, Interop.ICredentialProviderCredentialEvents events)
        {
            SetStatus(cpc, events, "", ControlType.Error);
        }

        /// <summary>
        /// Writes the message to every field of the given type. Without cpc and events, the stored
        /// Value is not changed either.
        /// </summary>
        public void SetStatus(Interop.ICredentialProviderCredential cpc, Interop.ICredentialProviderCredentialEvents events, string message, ControlType controlType = ControlType.Error)
        {
            Logger.Write("");
            try
            {
                // Matches are copied with ToList before ForEach. With the fields from Initialize,
                // each ControlType used by SetView matches one field; Error, for example, matches
                // only field 11.
                fields.Where(x => x.ControlType == controlType).ToList().ForEach(x =>
                {
                    Logger.Write($"found field: {x.Descriptor.dwFieldID} matching error view type");
                    if (cpc != null && events != null)
                    {
                        x.Value = message;
                        Logger.Write("setting error message: " + message);
                        // The value is written through the credential's own SetStringValue, then
                        // sent to the events sink with the same field ID so the drawn text
                        // follows.
                        cpc.SetStringValue(x.Descriptor.dwFieldID, message);
                        events.SetFieldString(cpc, x.Descriptor.dwFieldID, message);
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so any remaining matches keep their old text while
                // earlier ones are already updated.
                Logger.Write(ex.ToString());
            }
        }
    }
}
