/*
 * Yesla messages are encoded into the string of the game's quest state RPCs as "YSLA|op|arg|...",
 * and Harmony prefixes on the two generated RPC bodies catch them. Apply must patch before traffic
 * and Remote.Init must set OnRequest and OnState. ToHost hands a request straight to OnRequest on
 * the host and otherwise sends it through SendQuestState. ToAll runs only on the host: it
 * dispatches the state locally, then sends it through ReceiveQuestState. Both prefixes return
 * false for a decoded message, so the game's quest code never sees it.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using MelonLoader;

namespace Yesla.Net
{
    // THE WIRE.
    //
    // Messages ride on the game's quest state RPCs, whose state is a string:
    //
    //     SendQuestState (client side)  ->  [ServerRpc]  ->  ReceiveQuestState (all)
    //
    // The two RPC bodies are patched so that a message carrying our prefix is read
    // by Yesla and never reaches the game's quest code. The host reads requests;
    // clients read state, and the host reads its own broadcasts in ToAll.
    internal static class YeslaNet
    {
        /// <summary>
        /// The prefix ends with the separator, so after it is stripped the first field is the op.
        /// </summary>
        private const string Prefix = "YSLA|";

        // Set by Remote. The host acts on requests; everyone acts on state.
        internal static Action<Msg> OnRequest;
        internal static Action<Msg> OnState;

        internal static bool IsHost
        {
            // Any exception counts as not being the host, so that peer then refuses ToAll and
            // sends its requests over the wire.
            get { try { return InstanceFinder.IsServer; } catch (Exception e) { Core.Log.Warning("[Net] could not read the server role: " + e.Message); return false; } }
        }

        // A client asks the host to do something.
        internal static void ToHost(string op, params string[] args)
        {
            Msg m = new Msg(op, args);
            // The host's own requests are never encoded, so Encode's '|' check does not apply to
            // them.
            if (IsHost) { Dispatch(OnRequest, m, "request"); return; }   // the host handles its own requests directly
            try
            {
                QuestManager q = NetworkSingleton<QuestManager>.Instance;
                if (q == null) { Core.Log.Warning("[Net] no QuestManager - request " + m + " dropped."); return; }
                // Only the string carries the message; the quest state argument is a default
                // placeholder.
                q.SendQuestState(m.Encode(), default(EQuestState));
                Core.Log.Msg("[Net] -> host " + m);
            }
            catch (Exception e) { Core.Log.Error("[Net] sending " + m + " to the host failed: " + e.Message); }
        }

        // The host tells everyone.
        internal static void ToAll(string op, params string[] args)
        {
            Msg m = new Msg(op, args);
            if (!IsHost) { Core.Log.Warning("[Net] a client tried to broadcast " + m + " - only the host does."); return; }
            Dispatch(OnState, m, "state");                                          // the host reads its own broadcast here
            try
            {
                QuestManager q = NetworkSingleton<QuestManager>.Instance;
                if (q == null) { Core.Log.Warning("[Net] no QuestManager - broadcast " + m + " reaches no client."); return; }
                // On the host ReceivePrefix ignores state messages, so the local Dispatch above is
                // the host's only reading of its own broadcast.
                q.ReceiveQuestState(null, m.Encode(), default(EQuestState));
            }
            catch (Exception e) { Core.Log.Error("[Net] broadcasting " + m + " failed: " + e.Message); }
        }

        private static void Dispatch(Action<Msg> handler, Msg m, string what)
        {
            // Handler exceptions are caught and logged in full, so a bad message never propagates
            // into the RPC that carried it.
            if (handler == null) { Core.Log.Warning("[Net] no handler for " + what + " " + m + "."); return; }
            try { handler(m); }
            catch (Exception e) { Core.Log.Error("[Net] handling " + what + " " + m + " failed: " + e); }
        }

        // INSTALL

        internal static void Apply(Harmony h)
        {
            // If either body is missing or fails to patch, only an error is logged and the mod
            // carries on without networking.
            Patch(h, "RpcLogic___SendQuestState", "SendPrefix");
            Patch(h, "RpcLogic___ReceiveQuestState", "ReceivePrefix");
        }

        private static void Patch(Harmony h, string namePrefix, string prefix)
        {
            try
            {
                // The generated RPC body is found in the QuestManager by the start of its name.
                System.Reflection.MethodInfo m = typeof(QuestManager)
                    .GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name.StartsWith(namePrefix, StringComparison.Ordinal));
                // Only the first method whose name starts with the given text is patched.
                if (m == null) { Core.Log.Error("[Net] " + namePrefix + " not found - Yesla co-op features stay local."); return; }
                // The prefix is looked up by name among YeslaNet's static non-public methods, so
                // renaming SendPrefix or ReceivePrefix breaks the patch.
                h.Patch(m, prefix: new HarmonyMethod(typeof(YeslaNet).GetMethod(prefix, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                Core.Log.Msg("[Net] carrier patched: " + m.Name + ".");
            }
            catch (Exception e) { Core.Log.Error("[Net] patching " + namePrefix + " failed - Yesla co-op features stay local: " + e.Message); }
        }

        // The server RPC. A Yesla message never runs the game's body; on the host a
        // request is handed on.
        private static bool SendPrefix(string __0)
        {
            Msg m;
            // Returning true lets the original body run for any string without the prefix.
            if (!Msg.TryDecode(__0, out m)) return true;          // not ours: the game's own quest state flows as it always did
            // A state message, or any message on a non-host, is swallowed without being handled.
            if (IsHost && m.IsRequest) Dispatch(OnRequest, m, "request");
            return false;
        }

        // The client RPC. A host reads only requests here; a client reads only state.
        private static bool ReceivePrefix(string __1)
        {
            Msg m;
            if (!Msg.TryDecode(__1, out m)) return true;
            if (IsHost)
            {
                // State is skipped here because the host already handled it in ToAll.
                if (m.IsRequest) Dispatch(OnRequest, m, "request");
                return false;
            }
            if (!m.IsRequest) Dispatch(OnState, m, "state");
            return false;
        }

        // THE MESSAGE

        internal sealed class Msg
        {
            internal readonly string Op;
            internal readonly string[] Args;

            /// <summary>
            /// Null args become an empty array, so Arg and Encode never see null.
            /// </summary>
            internal Msg(string op, string[] args) { Op = op; Args = args ?? new string[0]; }

            internal bool IsRequest { get { return Op.StartsWith("req.", StringComparison.Ordinal); } }

            /// <summary>
            /// Reading past the end gives an empty string, so a short message fails its later parse
            /// instead of throwing.
            /// </summary>
            internal string Arg(int i) { return i < Args.Length ? Args[i] : string.Empty; }

            internal string Encode()
            {
                // A '|' inside an argument would split it into extra fields on decode; null
                // arguments pass the check and are joined as empty text.
                foreach (string s in Args) if (s != null && s.IndexOf('|') >= 0) throw new ArgumentException("a Yesla message argument may not contain '|': " + s);
                // For example, op "req.honk" with args "7" and "abc" encodes as
                // "YSLA|req.honk|7|abc", and "req.sync" with no args as "YSLA|req.sync".
                return Prefix + Op + (Args.Length > 0 ? "|" + string.Join("|", Args) : string.Empty);
            }

            internal static bool TryDecode(string s, out Msg m)
            {
                m = null;
                if (s == null || !s.StartsWith(Prefix, StringComparison.Ordinal)) return false;
                // Split always yields at least one element, so f[0] exists even for the bare
                // prefix, whose op is then empty and reaches the handlers' unknown-op warning.
                string[] f = s.Substring(Prefix.Length).Split('|');
                m = new Msg(f[0], f.Skip(1).ToArray());
                return true;
            }

            public override string ToString() { return Op + "(" + string.Join(", ", Args) + ")"; }
        }
    }
}
