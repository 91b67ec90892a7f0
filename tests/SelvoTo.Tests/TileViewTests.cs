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
    /// Job 5: the tile as drawn, through the view that CredentialProvider.Initialize builds and the
    /// controller that its CreateCredential makes. The interop structs carry TypeIdentifier, so
    /// another assembly reads them as LogonUI does: from their native layout.
    /// </summary>
    public class TileViewTests
    {
        private static CredentialView ActiveView()
        {
            var view = new CredentialView(active: true, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);
            view.Initialize();
            view.SetView(ScreenView.LoginWelcome, null, null, string.Empty);
            return view;
        }

        private static _CREDENTIAL_PROVIDER_FIELD_STATE State(CredentialView view, uint field)
        {
            return view.GetDescriptor((int)field).State;
        }

        private static uint[] Visible(CredentialView view)
        {
            return Enumerable.Range(0, view.DescriptorCount).Select(x => (uint)x)
                .Where(x => view.GetDescriptor((int)x).ControlType != ControlType.Default
                    && State(view, x) == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE)
                .ToArray();
        }

        [Fact]
        public void WelcomeAndPinViewsShowTheirFields()
        {
            var view = ActiveView();
            var credential = view.CreateCredential<GenericCredentialController>(0, () => { });

            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            Assert.Equal(12, view.DescriptorCount);
            for (var i = 0; i < view.DescriptorCount; i++)
            {
                Assert.True(view.GetField(i, slot));
                Assert.Equal(i, Marshal.ReadInt32(Marshal.ReadIntPtr(slot)));
            }

            var link = view.GetFieldIndexWithTag(ControlType.LoginCommandLink);
            var error = view.GetFieldIndexWithTag(ControlType.Error);
            Assert.Equal(new[] { link, error }, Visible(view));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, State(view, 0));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE, State(view, 1));

            var events = new CredentialEvents();
            credential.Advise(events);
            view.SetView(ScreenView.FederatedLocalAccountPin, credential, events);
            var pinView = new[] { ControlType.Status1, ControlType.Pin, ControlType.PinConfirm, ControlType.Submit, ControlType.Error };
            Assert.Equal(pinView.Select(view.GetFieldIndexWithTag), Visible(view));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, events.States[link]);

            credential.GetSubmitButtonValue(view.GetFieldIndexWithTag(ControlType.Submit), out var adjacent);
            Assert.Equal(view.GetFieldIndexWithTag(ControlType.PinConfirm), adjacent);
        }

        [Fact]
        public void FieldsValuesAndImageReadBack()
        {
            var view = ActiveView();
            var credential = view.CreateCredential<GenericCredentialController>(0, () => { });
            var events = new CredentialEvents();
            credential.Advise(events);

            // dwFieldID, cpft, then the label's address, as the native descriptor lays them out.
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            Assert.True(view.GetField(3, slot));
            var descriptor = Marshal.ReadIntPtr(slot);
            Assert.Equal(3, Marshal.ReadInt32(descriptor));
            Assert.Equal(3 /* CPFT_COMMAND_LINK */, Marshal.ReadInt32(descriptor, 4));
            Assert.Equal(Language.MELNOBEXClickHere, Marshal.PtrToStringUni(Marshal.ReadIntPtr(descriptor, 8)));
            Assert.False(view.GetField(view.DescriptorCount, slot));
            Marshal.FreeHGlobal(slot);

            var pin = view.GetFieldIndexWithTag(ControlType.Pin);
            credential.SetStringValue(pin, "1234");
            credential.GetStringValue(pin, out var value);
            Assert.Equal("1234", value);

            credential.GetBitmapValue(0, out var bitmap);
            Assert.NotEqual(IntPtr.Zero, bitmap);

            var error = view.GetFieldIndexWithTag(ControlType.Error);
            view.SetStatus(credential, events, "something failed");
            credential.SetDeselected();
            credential.GetStringValue(error, out var status);
            Assert.Equal("", status);
            Assert.Equal("", events.Strings[error]);
        }
    }
}
