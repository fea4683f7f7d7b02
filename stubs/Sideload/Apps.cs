// Stand-in for Sideload, the phone-app mod: apps register with a page resource and their call
// handlers; what an app emits, notifies, shows as its icon and publishes as images is kept for the
// host, and the host makes calls as the app's page would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sideload.Api
{
    public static class Apps
    {
        internal static readonly List<AppHandle> Registered = new();

        public static bool Available => true;

        /// <summary>Registers the app; the page is read from the calling assembly's resource of that name.</summary>
        public static AppHandle Register(string id, string resource, string name, string title, object icon)
        {
            var page = ReadPage(Assembly.GetCallingAssembly(), resource);
            var app = new AppHandle(id, page);
            Registered.RemoveAll(a => a.Id == id);
            Registered.Add(app);
            return app;
        }

        private static string ReadPage(Assembly assembly, string resource)
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            return stream == null ? null : new StreamReader(stream).ReadToEnd();
        }

        internal static AppHandle Find(string id) => Registered.FirstOrDefault(a => a.Id == id);
    }

    public class AppHandle
    {
        internal readonly Dictionary<string, Func<string, string>> Calls = new();
        internal readonly List<string> Events = new();
        internal readonly List<string> Notifications = new();
        internal readonly Dictionary<string, byte[]> Images = new();
        internal readonly List<string> Published = new();

        internal AppHandle(string id, string page)
        {
            Id = id;
            Page = page;
        }

        internal string Id { get; }

        /// <summary>The app's page, or null when its resource is missing (the app cannot open).</summary>
        internal string Page { get; }

        internal bool IconShown { get; private set; }
        internal bool OnScreen;

        public bool IsOnScreen => OnScreen && Il2CppScheduleOne.UI.Phone.Phone.Instance is { IsOpen: true };

        public AppHandle OnCall(string name, Func<string, string> handler)
        {
            Calls[name] = handler;
            return this;
        }

        /// <summary>Opens the phone on this app; refused without a page.</summary>
        public bool Open()
        {
            var phone = Il2CppScheduleOne.UI.Phone.Phone.Instance;
            if (Page == null || phone == null) return false;
            phone.IsOpen = true;
            OnScreen = true;
            return true;
        }

        public void Emit(string evt, string payload) => Events.Add(payload.Length > 0 ? $"{evt} {payload}" : evt);
        public void Icon(bool shown) => IconShown = shown;
        public void Notify(string title, string text, float seconds) => Notifications.Add($"{title}: {text} ({seconds:F0} s)");

        /// <summary>Publishes a PNG under the name; null withdraws it.</summary>
        public void Image(string name, byte[] png)
        {
            if (png == null) Images.Remove(name);
            else Images[name] = png;
            Published.Add(png == null ? $"{name} withdrawn" : $"{name} {png.Length} bytes");
        }

        /// <summary>A call as the page makes it: the handler's answer, or an error for an unknown name.</summary>
        internal string Call(string name, string arg) => Calls.TryGetValue(name, out var handler) ? handler(arg) : "error:no such call";
    }
}
