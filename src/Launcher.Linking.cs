/*
 * Handles account linking and the staged first-run setup. Each login method first tries to create
 * a session and refresh identity when no name is known, then opens the browser at that provider's
 * start route. The step-4 poll refreshes identity and redraws the setup only when a tracked field
 * changes. Advancing checks steps 2 and 3, counts up to step 5, and then stops the auth timer and
 * selects a path.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        private async void LoginDiscord()
        {
            // Any login or refresh failure is swallowed, so the browser still opens without a
            // session.
            if (api.Name == null)
            {
                try
                {
                    await api.Login(null);
                    await api.RefreshIdentity();
                }
                catch
                {
                }
            }
            // The next value is the percent-encoded path /account.
            api.Browser("/api/v1/auth/discord/start?next=%2Faccount");
        }

        private async void LoginSteam()
        {
            if (api.Name == null)
            {
                try
                {
                    await api.Login(null);
                    await api.RefreshIdentity();
                }
                catch
                {
                }
            }
            api.Browser("/api/v1/auth/steam/start?next=%2Faccount");
        }

        private async void RefreshQuickSetupAsync()
        {
            await Safe(api.RefreshIdentity);
            RenderQuickSetup(false);
        }

        private async void RefreshSetupAuthAsync()
        {
            // The poll only runs on the linking step, and not while a busy flag is set.
            if (setupAuthBusy || setupStep != 4) return;
            try
            {
                // These four values are snapshotted so the redraw only happens on change, not on
                // every poll.
                var wasReady = api.ReadyToPlay;
                var oldName = api.Name;
                var discord = api.DiscordLinked;
                var steam = api.SteamLinked;
                await api.RefreshIdentity();
                if (api.ReadyToPlay != wasReady || api.Name != oldName || api.DiscordLinked != discord || api.SteamLinked != steam)
                    RenderQuickSetup(false);
            }
            catch
            {
            }
        }

        private async Task AdvanceSetupAsync()
        {
            string message;
            // An invalid step is redrawn and the step number stays the same.
            if (setupStep == 2 && !IsSetupRunnerValid(out message))
            {
                RenderQuickSetup(false);
                return;
            }
            if (setupStep == 3 && !IsSetupGameValid(out message))
            {
                RenderQuickSetup(false);
                return;
            }
            // For example, step 4 becomes 5, and only advancing from 5 finishes the setup.
            if (setupStep < 5)
            {
                setupStep++;
                RenderQuickSetup(false);
                return;
            }
            StopSetupAuthTimer();
            await SelectPath(null, true);
        }
    }
}
