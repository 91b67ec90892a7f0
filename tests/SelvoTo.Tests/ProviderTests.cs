/*
 * Drives CredentialProvider through the calls LogonUI makes: SetUsageScenario, SetUserArray and
 * Advise, then GetCredentialCount, GetCredentialAt or the field descriptor calls. Each test first
 * sets the Windows accounts and the agent's settings through StandIns. The Advised helpers then
 * make the first three calls in that order and check Advise's HRESULT, which is S_OK when the tile
 * is offered and E_NOTIMPL when it is hidden. The tests fix when the tile appears, how many
 * credentials device users bound to managed users get, and that managed users' account pictures
 * end up pointing at the tile image.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SelvoTo.Interop;
using SelvoTo.Providers.Oidc;
using SelvoToShared;
using Xunit;

namespace SelvoTo.Tests
{
    /// <summary>
    /// CredentialProvider as LogonUI calls it, against the Windows and agent stand-ins
    /// and the internet stand-in.
    /// </summary>
    public class ProviderTests
    {
        /// <summary>
        /// The scenario every test here treats as supported; CPUS_PLAP is refused further down.
        /// </summary>
        private const _CREDENTIAL_PROVIDER_USAGE_SCENARIO Logon = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON;
        /// <summary>
        /// Each user's picture values sit under this key with the SID appended after the trailing
        /// backslash.
        /// </summary>
        private const string Pictures = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\";

        /// <summary>
        /// A provider whose network reports the machine offline.
        /// </summary>
        private class OfflineProvider : CredentialProvider
        {
            public OfflineProvider()
            {
                // Replacing the network makes IsOffline report true, so Advise hides the tile even
                // when the agent's settings are complete.
                network = new Offline();
            }
        }

        /// <summary>
        /// With no deviceSids the provider gets an empty DeviceUsers.
        /// </summary>
        private static CredentialProvider Advised(int expected, params string[] deviceSids)
        {
            return Advised(new CredentialProvider(), expected, deviceSids);
        }

        /// <summary>
        /// The order matters: the scenario is set before the user array, and Advise comes last and
        /// is the call that decides whether the tile is offered. The context 1 passed to Advise is
        /// what the provider hands back when it raises a change.
        /// </summary>
        private static CredentialProvider Advised(CredentialProvider provider, int expected, params string[] deviceSids)
        {
            Assert.Equal(Constants.S_OK, provider.SetUsageScenario(Logon, 0));
            provider.SetUserArray(new DeviceUsers(deviceSids));
            Assert.Equal(expected, provider.Advise(new ProviderEvents(), 1));
            return provider;
        }

        private static uint CredentialCount(CredentialProvider provider)
        {
            // Only the count is checked; the default-credential and auto-logon outputs are
            // discarded.
            provider.GetCredentialCount(out var count, out _, out _);
            return count;
        }

        private static void ClearPictures(string[] sids)
        {
            foreach (var sid in sids)
            {
                // Passing false means a missing key is not an error, so the clear works on a fresh
                // machine and later checks see only values the provider wrote.
                Registry.LocalMachine.DeleteSubKeyTree(Pictures + sid, false);
            }
        }

        private static void AssertPicturesPointAtTheTile(string[] sids)
        {
            // Checking that the image exists first makes a missing file fail here rather than as a
            // path mismatch below.
            var tile = Path.Combine(Path.GetDirectoryName(typeof(CredentialProvider).Assembly.Location), "Calvolor.png");
            Assert.True(File.Exists(tile));
            foreach (var sid in sids)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(Pictures + sid))
                {
                    // If the provider wrote no key, OpenSubKey returns null and the test fails on
                    // this call; otherwise each SID must hold exactly ten values, all set to the
                    // tile's full path.
                    Assert.Equal(10, key.GetValueNames().Length);
                    foreach (var name in key.GetValueNames())
                    {
                        Assert.Equal(tile, key.GetValue(name));
                    }
                }
            }
        }

        [Fact]
        public void TileOffersItsFieldsWhenTheAgentsSettingsAreComplete()
        {
            StandIns.Agent(StandIns.Oidc);
            var provider = Advised(Constants.S_OK);

            // Twelve descriptors with complete settings.
            provider.GetFieldDescriptorCount(out var count);
            Assert.Equal(12u, count);
            // One pointer-sized cell that receives each descriptor's address in turn.
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            for (uint i = 0; i < count; i++)
            {
                Assert.Equal(Constants.S_OK, provider.GetFieldDescriptorAt(i, slot));
                // The first int of descriptor i must be its field id, so the descriptors come back
                // in field-id order: id 0 at index 0, id 1 at index 1, and so on.
                Assert.Equal((int)i, Marshal.ReadInt32(Marshal.ReadIntPtr(slot)));
            }

            // An index equal to the count is one past the last valid index and is refused.
            Assert.Equal(Constants.E_INVALIDARG, provider.GetFieldDescriptorAt(count, slot));
            Marshal.FreeHGlobal(slot);
        }

        [Fact]
        public void TileHiddenWithIncompleteSettingsOrUnsupportedScenario()
        {
            // These settings have no token URL, so the tile is hidden and no credential is
            // offered.
            StandIns.Agent("authentication_url=https://login.example/authorize\nclient_id=tile\n");
            Assert.Equal(0u, CredentialCount(Advised(Constants.E_NOTIMPL)));

            StandIns.Agent(StandIns.Oidc);
            // Complete settings are not enough when the network reports the machine offline.
            Assert.Equal(0u, CredentialCount(Advised(new OfflineProvider(), Constants.E_NOTIMPL)));

            var provider = new CredentialProvider();
            // An unsupported scenario is refused at SetUsageScenario, and the later Advise also
            // refuses.
            Assert.Equal(Constants.E_NOTIMPL, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP, 0));
            provider.SetUserArray(new DeviceUsers());
            Assert.Equal(Constants.E_NOTIMPL, provider.Advise(new ProviderEvents(), 1));
            Assert.Equal(0u, CredentialCount(provider));
        }

        [Fact]
        public void AgentComingUpLaterShowsTheTile()
        {
            var sids = StandIns.Accounts("alice");
            ClearPictures(sids);
            StandIns.AgentDown();
            var events = new ProviderEvents();
            var provider = new CredentialProvider();
            provider.SetUsageScenario(Logon, 0);
            provider.SetUserArray(new DeviceUsers(sids));
            // The agent is down at Advise, so the tile is hidden, and the context 42 is kept for
            // the later change.
            Assert.Equal(Constants.E_NOTIMPL, provider.Advise(events, 42));
            Assert.Equal(0u, CredentialCount(provider));

            StandIns.Agent(StandIns.Oidc + "user=alice,2\n");
            // Once the agent answers, the provider raises a credentials change on its own within
            // ten seconds and passes back the context it was given.
            Assert.True(events.Changed.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(42ul, events.Context);
            Assert.Equal(1u, CredentialCount(provider));
            AssertPicturesPointAtTheTile(sids);
        }

        [Fact]
        public void OneTilePerDeviceUserBoundToAFederatedManagedUser()
        {
            var sids = StandIns.Accounts("alice", "bob", "carol");
            // Names match accounts case-insensitively, so ALICE binds to alice. Only source 2,
            // which the sign-in tests record for federated identities, gives a tile: alice gets
            // one, bob with source 1 and carol with no entry get none.
            StandIns.Agent(StandIns.Oidc + "user=ALICE,2\nuser=bob,1\n");
            var provider = Advised(Constants.S_OK, sids);

            Assert.Equal(1u, CredentialCount(provider));
            provider.GetCredentialAt(0, out var credential);
            ((ICredentialProviderCredential2)credential).GetUserSid(out var sid);
            Assert.Equal(sids[0], sid);

            // With no managed users, one tile is still offered, but it is a generic tile bound to
            // no user.
            StandIns.Agent(StandIns.Oidc);
            provider = Advised(Constants.S_OK, sids);
            Assert.Equal(1u, CredentialCount(provider));
            provider.GetCredentialAt(0, out credential);
            Assert.IsType<GenericCredentialController>(credential);
        }

        [Fact]
        public void ManagedUsersAccountPicturesPointAtTheTile()
        {
            var sids = StandIns.Accounts("alice", "bob");
            StandIns.Agent(StandIns.Oidc + "user=alice,2\nuser=bob,1\n");
            ClearPictures(sids);

            // No device SIDs are passed, so the pictures follow the agent's managed users, of both
            // sources, not the device user array.
            Advised(Constants.S_OK);

            AssertPicturesPointAtTheTile(sids);
        }
    }
}
