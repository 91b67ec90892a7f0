/*
 * Checks what a tile shows in each view by querying field states directly. Reflection is used to
 * call GetFieldState, and the native field descriptor is read straight from memory. Setup goes
 * through StandIns and the helpers in SignInTests, which set the accounts, the agent and the web
 * sign-in result and build the tile. The tests then compare what the tile reports through its
 * getters with what it pushed to CredentialEvents.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SelvoTo.Interop;
using SelvoTo.Providers.Oidc;
using SelvoToShared;
using Xunit;

namespace SelvoTo.Tests
{
    /// <summary>
    /// The tile as drawn, read as LogonUI reads it from the first tile of an advised
    /// CredentialProvider. The interop structs and the interactive state carry TypeIdentifier, so
    /// another assembly reads them from their native layout.
    /// </summary>
    public class TileViewTests
    {
        private static uint Field(ControlType type)
        {
            return SignInTests.Field(type);
        }

        private static _CREDENTIAL_PROVIDER_FIELD_STATE State(ICredentialProviderCredential tile, uint field)
        {
            // Its interactive state can't be named here, so the call goes by reflection.
            var args = new object[] { field, null, null };
            // Reflection writes the out values back into args, so args[1] holds the field state
            // after the call and args[2] holds the discarded interactive state.
            typeof(ICredentialProviderCredential).GetMethod("GetFieldState").Invoke(tile, args);
            return (_CREDENTIAL_PROVIDER_FIELD_STATE)args[1];
        }

        private static uint[] Visible(ICredentialProviderCredential tile)
        {
            // This probes field IDs 0 to 11 in ascending order, so expected arrays must list their
            // fields in ID order, and fields shown only in the deselected tile, or in both tiles,
            // are left out.
            return Enumerable.Range(0, 12).Select(x => (uint)x)
                .Where(x => State(tile, x) == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE)
                .ToArray();
        }

        [Fact]
        public void WelcomeAndPinViewsShowTheirFields()
        {
            StandIns.Accounts("dave");
            StandIns.Agent(StandIns.Oidc);
            StandIns.WebLogin(SignInTests.Identity("erin", true));
            var events = new CredentialEvents();
            var tile = SignInTests.Tile(events);

            var link = Field(ControlType.LoginCommandLink);
            // Before the click, only the link and the error field show in the selected tile.
            Assert.Equal(new[] { link, Field(ControlType.Error) }, Visible(tile));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, State(tile, 0));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE, State(tile, 1));

            // The click must succeed with 0 before the PIN view is checked.
            Assert.Equal(0, SignInTests.Click(tile));
            var pinView = new[] { ControlType.Status1, ControlType.Pin, ControlType.PinConfirm, ControlType.Submit, ControlType.Error };
            Assert.Equal(pinView.Select(Field), Visible(tile));
            // The tile must also report the hide through the callback, since LogonUI redraws only
            // from those callbacks.
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, events.States[link]);

            tile.GetSubmitButtonValue(Field(ControlType.Submit), out var adjacent);
            // The submit button is expected to sit next to the PIN confirmation field.
            Assert.Equal(Field(ControlType.PinConfirm), adjacent);
        }

        [Fact]
        public void LabelImageAndStatusAsDrawn()
        {
            StandIns.Accounts("dave");
            StandIns.Agent(StandIns.Oidc);
            StandIns.WebLogin("access_denied");
            var provider = new CredentialProvider();
            var events = new CredentialEvents();
            var tile = SignInTests.Tile(provider, events);

            // dwFieldID, cpft, then the label's address, as the native descriptor lays them out.
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            // Field 3 is expected to be the command link; the call stores the descriptor's address
            // in slot.
            Assert.Equal(Constants.S_OK, provider.GetFieldDescriptorAt(3, slot));
            var descriptor = Marshal.ReadIntPtr(slot);
            Assert.Equal(3, Marshal.ReadInt32(descriptor));
            Assert.Equal(3 /* CPFT_COMMAND_LINK */, Marshal.ReadInt32(descriptor, 4));
            // The label is read from offset 8, after the two 4-byte fields, as a UTF-16 string.
            Assert.Equal(Language.MELNOBEXClickHere, Marshal.PtrToStringUni(Marshal.ReadIntPtr(descriptor, 8)));
            // Only the slot is freed here; the descriptor is not.
            Marshal.FreeHGlobal(slot);

            tile.GetBitmapValue(0, out var bitmap);
            // A non-zero handle shows that a bitmap was produced for field 0.
            Assert.NotEqual(IntPtr.Zero, bitmap);

            var error = Field(ControlType.Error);
            SignInTests.Click(tile);
            Assert.Equal(Language.ErrorAuthAccessDenied, events.Strings[error]);
            // Deselecting must clear the error both in the value the tile returns and through the
            // callback, and the last two asserts check each.
            tile.SetDeselected();
            tile.GetStringValue(error, out var status);
            Assert.Equal("", status);
            Assert.Equal("", events.Strings[error]);
        }
    }
}
