/*
 * These are the launcher's input handlers and the small helper objects they hand to buttons and
 * cards. Entering search text that starts with ">" makes it a direct-connect address: it is given
 * an http scheme if it lacks one, set as the API origin, and the list is refetched. The account
 * panel steps through signing in, linking identities and a modal account window. The nested
 * helpers keep a reference back to the launcher to filter servers by tab and query, open details,
 * join servers, or flip a favorite and refetch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        private async void SearchKey(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Return && search.Text.Trim().StartsWith(">"))
            {
                string address = search.Text.Trim().Substring(1).Trim();
                // Input of just ">" leaves an empty address, so nothing happens.
                if (!string.IsNullOrEmpty(address))
                    try
                    {
                        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) address = "http://" + address;
                        // Errors from SetOrigin or Fetch are shown in a message box instead of
                        // escaping this async void handler.
                        api.SetOrigin(address);
                        search.Text = "";
                        await Fetch(true);
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZalleZa Direct Connect"); }
            }
        }

        private async void Refresh(object s, RoutedEventArgs e)
        {
            await Fetch(true);
        }

        private async void ToggleLan(object s, RoutedEventArgs e)
        {
            await ToggleLanHosting();
        }

        private async void AccountPanel(object s, MouseButtonEventArgs e)
        {
            AccountMenu account = new AccountMenu();
            account.Owner = this;
            // The checks run in order: no name leads to sign-in, then unlinked identities lead to
            // linking, and only a ready account opens the menu. If either prompt returns false,
            // the handler stops.
            if (api.Name == null)
            {
                if (!await Login()) return;
            }
            else if (!api.ReadyToPlay)
            {
                if (!await EnsureIdentitiesLinked(null)) return;
            }
            else
            {
                Window menu = new Window();
                menu.Title = "ZalleZa  /  Account";
                menu.Width = 420; menu.Height = 260;
                menu.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                menu.Owner = this;
                menu.Background = B(Night); menu.Foreground = B(White);
                menu.ResizeMode = ResizeMode.NoResize;
                // The window is stored on the helper so that its sign-out callback can close it.
                account.menu = menu;

                Button manage = Btn("Manage Steam & Discord on Website", account.ManageOnWebsite, true);
                Button logout = Btn("Sign out", account.SignOut, false);

                account.menu.Content = new Border
                {
                    Padding = M(22, 0, 0, 0),
                    Child = Stack(
                        Txt(api.Name, 20, White, true),
                        Gap(Txt("Steam: " + (api.SteamLinked ? api.SteamName + " (Linked)" : "Not linked"), 13, api.SteamLinked ? Green : Gold, false), 0, 10, 0, 0),
                        Gap(Txt("Discord: " + (api.DiscordLinked ? api.DiscordName + " (Linked)" : "Not linked"), 13, api.DiscordLinked ? Green : Gold, false), 0, 6, 0, 0),
                        Gap(Row(manage, Gap(logout, 10, 0, 0, 0)), 0, 18, 0, 0)
                    )
                };
                // ShowDialog blocks this handler until the modal window closes.
                account.menu.ShowDialog();
            }
        }

        private sealed partial class AccountMenu
        {
            public async Task SignOutAsync()
            {
                await Owner.api.Logout();
                Owner.RefreshCurrentView();
                await Owner.Fetch(false);
            }

            public async void SignOut()
            {
                // The menu closes first, then sign-out runs through Safe. Sign-out refreshes the
                // current view and refetches the list.
                menu.Close();
                await Owner.Safe(SignOutAsync);
            }
        }

        private sealed class ServerFilter
        {
            public string query;
            public Launcher Owner;

            public bool Matches(Server x)
            {
                // Tab 0 shows all servers, 1 shows favorites, 2 shows servers with recent above
                // zero, and 3 shows servers with boosts above zero. Any other tab matches nothing.
                // The name must also contain the query, ignoring case. For example, on tab 1 with
                // query "rp", a server named "RP City" that is not a favorite is rejected.
                return (Owner.tab == 0 || Owner.tab == 1 && x.favorite || Owner.tab == 2 && x.recent > 0 || Owner.tab == 3 && x.boosts > 0) && x.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        private sealed class ServerCard
        {
            public ServerFilter Filter;
            public Server v;

            public async void OnFavorite()
            {
                await Filter.Owner.Safe(ToggleFavorite);
            }

            public void ShowDetails()
            {
                Filter.Owner.ServerDetailPage(v, true);
            }

            public async void OnJoin()
            {
                await Filter.Owner.Safe(() => Filter.Owner.Join(v));
            }

            public async Task ToggleFavorite()
            {
                // If sign-in fails, no request is sent.
                if (!await Filter.Owner.Login()) return;
                // The request sends the negation of the current flag, so a favorite sends false.
                // The following fetch reloads the list so the change shows.
                await Filter.Owner.api.Request<object>("/servers/" + v.id + "/favorite", new FavoriteFlag<bool>(!v.favorite));
                await Filter.Owner.Fetch(false);
            }
        }
        private sealed partial class ServerRow
        {
            public ServerFilter Filter;
            public Server v;

            /// <summary>
            /// This overload's parameters let it serve directly as a mouse event handler, while
            /// OpenDetails serves as a parameterless callback.
            /// </summary>
            public void ShowDetails(object s, MouseButtonEventArgs e)
            {
                Filter.Owner.ServerDetailPage(v, true);
            }

            public void OpenDetails()
            {
                Filter.Owner.ServerDetailPage(v, true);
            }

            public async Task ToggleFavorite()
            {
                if (!await Filter.Owner.Login()) return;
                await Filter.Owner.api.Request<object>("/servers/" + v.id + "/favorite", new FavoriteFlag<bool>(!v.favorite));
                await Filter.Owner.Fetch(false);
            }
        }
    }
}
