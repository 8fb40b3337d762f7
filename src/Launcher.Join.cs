/*
 * Session-transfer state for the launcher. activeSession is the server whose session is running,
 * server the one picked to join, and sessionId the box holding the id typed for a direct join.
 * ConfirmLeaveTransfer asks before leaving the running session for another server and runs the
 * given handler only when the user agrees.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalleZa {
    public partial class Launcher : View {
        Server activeSession = null;
        Server server = null;
        /// <summary>
        /// Created here so JoinSelectedAsync can read its text before any page has shown it.
        /// </summary>
        readonly TextBox sessionId = new TextBox();

        /// <summary>
        /// Continue runs with this window as sender; Stay, or closing the box, leaves the session
        /// running.
        /// </summary>
        void ConfirmLeaveTransfer(RoutedEventHandler proceed) {
            string from = activeSession != null ? activeSession.name : "the current server";
            string to = server != null ? "\"" + server.name + "\"" : "another server";
            if (ThemedBox.Confirm(this, "Leave current session?", "You are connected to " + from + ". Joining " + to + " will end that session and transfer you.", "Leave & Join", "Stay"))
                proceed(this, new RoutedEventArgs());
        }
    }
}
