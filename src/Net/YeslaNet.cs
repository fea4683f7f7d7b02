/*
 * Carries Yesla messages between seats by riding on QuestManager's quest-state RPCs, and
 * dispatches them to the two handlers Remote installs. Apply must run once with a Harmony instance
 * to patch the two RPC logic methods; without those patches nothing decodes the messages on
 * arrival. Sending encodes a Msg into a prefixed string. Both prefixes see every quest-state call,
 * decode only the prefixed ones, dispatch them by direction and role, and stop the original method
 * for them.
 */
using HarmonyLib;
using Il2CppFishNet;
using MelonLoader;
using System;
using System.Linq;
using System.Reflection;

using Il2CppScheduleOne.Quests;

namespace Yesla.Net;

// The wire. Messages ride on QuestManager's quest-state RPCs, marked by a prefix so
// that other quest states pass through untouched.
//
//   ToHost: a client's request goes up through SendQuestState; the host's own request
//   is dispatched directly.
//
//   ToAll: the host applies the state itself and sends it down through
//   ReceiveQuestState to every client.

internal static class YeslaNet
{
    private const string Prefix = "YSLA|";

    /// <summary>
    /// Both are set by Remote.Init; while null, Dispatch only logs a warning.
    /// </summary>
    internal static Action<Msg> OnRequest;
    internal static Action<Msg> OnState;

    internal static bool IsHost
    {
        get
        {
            try { return InstanceFinder.IsServer; }
            catch (Exception e)
            {
                // Answering "client" is the safer default.
                Core.Log.Warning("[Net] could not read the server role: " + e.Message);
                return false;
            }
        }
    }

    // ---- sending ---------------------------------------------------------

    internal static void ToHost(string op, params string[] args)
    {
        var m = new Msg(op, args);
        // On the host a request never touches the network: OnRequest handles it synchronously,
        // here.
        if (IsHost) { Dispatch(OnRequest, m, "request"); return; }

        try
        {
            var qm = QuestManager.Instance;
            if (qm == null)
            {
                Core.Log.Warning("[Net] no QuestManager - request " + m + " dropped.");
                return;
            }
            // Encode throws if an argument contains '|'. That lands in the catch below, so the
            // request is dropped with an error log.
            qm.SendQuestState(m.Encode(), EQuestState.Inactive);
            Core.Log.Msg("[Net] -> host " + m);
        }
        catch (Exception e)
        {
            Core.Log.Error("[Net] sending " + m + " to the host failed: " + e.Message);
        }
    }

    // A state, host-only: applied here and sent to every client.
    internal static void ToAll(string op, params string[] args)
    {
        var m = new Msg(op, args);
        if (!IsHost) { Core.Log.Warning("[Net] a client tried to broadcast " + m + " - only the host does."); return; }

        // The state is applied locally first, so the host's own view updates even when
        // QuestManager is missing or the send fails.
        Dispatch(OnState, m, "state");
        try
        {
            var qm = QuestManager.Instance;
            if (qm == null)
            {
                Core.Log.Warning("[Net] no QuestManager - broadcast " + m + " reaches no client.");
                return;
            }
            // If this call also passes through ReceivePrefix on the host, the state is not applied
            // twice, because the host only dispatches requests there.
            qm.ReceiveQuestState(null, m.Encode(), EQuestState.Inactive);
        }
        catch (Exception e)
        {
            Core.Log.Error("[Net] broadcasting " + m + " failed: " + e.Message);
        }
    }

    private static void Dispatch(Action<Msg> handler, Msg m, string what)
    {
        if (handler == null)
        {
            Core.Log.Warning("[Net] no handler for " + what + " " + m + ".");
            return;
        }
        try
        {
            handler(m);
        }
        catch (Exception e)
        {
            // A handler's exception is caught and logged with its full text, so it does not escape
            // into the RPC path.
            Core.Log.Error("[Net] handling " + what + " " + m + " failed: " + e);
        }
    }

    // ---- the carrier -------------------------------------------------

    internal static void Apply(HarmonyLib.Harmony h)
    {
        Patch(h, "RpcLogic___SendQuestState", "SendPrefix");
        Patch(h, "RpcLogic___ReceiveQuestState", "ReceivePrefix");
    }

    private static void Patch(HarmonyLib.Harmony h, string namePrefix, string prefix)
    {
        try
        {
            // The first instance method, public or not, whose name begins with namePrefix is the
            // one patched.
            var method = typeof(QuestManager).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name.StartsWith(namePrefix, StringComparison.Ordinal));
            if (method == null) { Core.Log.Error("[Net] " + namePrefix + " not found - Yesla co-op features stay local."); return; }
            // The prefix is looked up by name among YeslaNet's non-public statics, so renaming
            // SendPrefix or ReceivePrefix breaks the patch. Any failure is logged and the features
            // stay local.
            h.Patch(method, prefix: new HarmonyMethod(typeof(YeslaNet).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)));
            Core.Log.Msg("[Net] carrier patched: " + method.Name + ".");
        }
        catch (Exception e)
        {
            Core.Log.Error("[Net] patching " + namePrefix + " failed - Yesla co-op features stay local: " + e.Message);
        }
    }

    // ---- inbound ---------------------------------------------------------

    // A message that is not ours returns true at once - no other quest state is touched.
    private static bool SendPrefix(string __0)
    {
        // Harmony passes the patched method's first argument as __0. Returning false skips the
        // original method, so Yesla strings never reach the real quest-state code.
        if (!Msg.TryDecode(__0, out var m)) return true;
        // Only the host acts on a request here. On a client, and for any state, the message is
        // swallowed without dispatch.
        if (IsHost && m.IsRequest) Dispatch(OnRequest, m, "request");
        return false;
    }

    // The host answers requests only; a client applies states only.
    private static bool ReceivePrefix(string __1)
    {
        // __1 is the second argument, the encoded text; the first is the value ToAll passes as
        // null.
        if (!Msg.TryDecode(__1, out var m)) return true;
        if (IsHost)
        {
            if (m.IsRequest) Dispatch(OnRequest, m, "request");
            return false;
        }
        if (!m.IsRequest) Dispatch(OnState, m, "state");
        return false;
    }

    // ---- the message -----------------------------------------------------
    // One operation and its arguments, rendered into the string the carrier ships.

    internal sealed class Msg
    {
        internal readonly string Op;
        internal readonly string[] Args;

        /// <summary>
        /// A null argument array becomes empty, so Args is never null and Arg can always index it.
        /// </summary>
        internal Msg(string op, string[] args) { Op = op; Args = args ?? Array.Empty<string>(); }

        internal bool IsRequest => Op.StartsWith("req.", StringComparison.Ordinal);
        /// <summary>
        /// Out-of-range reads return an empty string instead of throwing; the handlers rely on this
        /// to turn short messages into parse failures.
        /// </summary>
        internal string Arg(int i) => i < Args.Length ? Args[i] : string.Empty;

        // The delimiter is not escaped: an argument containing it is refused.
        internal string Encode()
        {
            foreach (var a in Args) if (a != null && a.IndexOf('|') >= 0) throw new ArgumentException("a Yesla message argument may not contain '|': " + a);
            // For example, Op "req.sentry" with arguments "7", "A", "1" gives
            // "YSLA|req.sentry|7|A|1", and no arguments gives just prefix plus op. A null argument
            // is not refused and joins as empty.
            return Prefix + Op + (Args.Length > 0 ? "|" + string.Join("|", Args) : string.Empty);
        }

        internal static bool TryDecode(string s, out Msg m)
        {
            m = null;
            if (s == null || !s.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // Splitting on every '|' keeps argument positions. "YSLA|cars" gives Op "cars" with no
            // arguments, and "YSLA|x||y" keeps "" between them.
            var parts = s.Substring(Prefix.Length).Split('|');
            m = new Msg(parts[0], parts.Skip(1).ToArray());
            return true;
        }

        public override string ToString() => Op + "(" + string.Join(", ", Args) + ")";
    }
}
