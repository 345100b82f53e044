// Does Android's part for RemoteController, and no more: starts the WebSync server stand-in at
// the app's WebSync URL and the desktop stand-in in the app's desktop session, launches
// MainActivity, then reads commands from standard input:
//   down X Y | move X Y | up X Y   a touch at (X, Y) window pixels
//   draw                           draws the window and prints each stroke
//   desktop TEXT                   the desktop sends TEXT to the phone
//   quit
// After each line it prints what the desktop has received and App.IsOnline.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android;
using Android.OS;
using Android.Views;
using Desktop;
using FM.WebSync;
using RemoteController;
using RemoteController.Droid;

WebSyncServer.Start(App.WebSyncServerUrl);
var desktop = new RemoteDesktop(App.WebSyncServerUrl, App.IceLinkServerAddress, App.DesktopSessionId, "Desktop");
desktop.Start();
var activity = DeviceHost.Launch<MainActivity>(new Bundle());

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Trim().Split(' ', 2);
    switch (words[0])
    {
        case "down":
        case "move":
        case "up":
            var xy = (words.Length > 1 ? words[1] : string.Empty).Split(' ').Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
            if (xy.Length < 2 || xy.Any(float.IsNaN)) goto default;
            var action = words[0] == "down" ? MotionEventActions.Down : words[0] == "move" ? MotionEventActions.Move : MotionEventActions.Up;
            DeviceHost.Touch(activity, action, xy[0], xy[1]);
            break;
        case "draw":
            foreach (var path in DeviceHost.Draw(activity).DrawnPaths)
            {
                Console.WriteLine($"stroke {path.Color}: " + string.Join(" ", path.Points.Select(p => $"({p.X:0.#},{p.Y:0.#})")));
            }
            break;
        case "desktop":
            desktop.Send(words.Length > 1 ? words[1] : string.Empty);
            break;
        default:
            Console.WriteLine("commands: down X Y, move X Y, up X Y, draw, desktop TEXT, quit");
            break;
    }
    // The data channel delivers on its own thread; give it a moment before looking.
    Thread.Sleep(100);
    Console.WriteLine("desktop received: " + string.Join(" | ", desktop.Received));
    Console.WriteLine("online: " + App.IsOnline);
}
