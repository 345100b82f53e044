/*
 * Reads the WebSync records that a peer client has bound to its connection, and turns IceLink link
 * arguments into text for logging. Peer names come from a "user" record that holds an
 * obdaro.Protocol.User serialized as JSON. A peer counts as a headless server when the raw JSON of
 * its "isServer" record is exactly true.
 */
using FM.IceLink.WebSync;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace obdaro.xamarin.shared
{
    public static class IceLinkUtil
    {
        public static bool IsHeadlessServer(FM.IceLink.StreamLinkInitArgs e)
        {
            if (e == null) return false;

            FM.WebSync.Record isServerRecord = null;
            var peerClient = e?.GetPeerClient();
            // TryGetValue runs only when the peer client and its record dictionary are both
            // non-null; otherwise the null-conditional chain yields null and ?? turns it into
            // false.
            var boundSucceed = peerClient?.BoundRecords?.TryGetValue("isServer", out isServerRecord) ?? false;
            if (!boundSucceed)
            {
                return false;
            }
            // Compares the raw JSON text, so a JSON string "true" (with quotes) or True does not
            // count.
            return string.Equals(isServerRecord.ValueJson, "true");
        }
        public static string GenerateLinkArgsMessage(FM.IceLink.BaseLinkArgs e)
        {
            return $"Link={e.Link.Id} to peer=" +
                                        $"{GetPeerName(e)}, peerId=" +
                                        $"{e.PeerId}, " +
                                        $"peerState={ConvertPeerStateToString(e.PeerState)} ";
        }
        public static string ConvertPeerStateToString(object peerState)
        {
            // Any peer state that is not a record dictionary, including null, yields an empty
            // string.
            var peerStateDictionary = peerState as Dictionary<string, FM.WebSync.Record>;
            if (peerStateDictionary == null) return string.Empty;
            var sb = new StringBuilder();
            foreach (var item in peerStateDictionary)
            {
                // Every pair ends with a comma, the last included; for example, two records give
                // "[key=a, value=1],[key=b, value=2],".
                sb.Append("[key=" + item.Key + ", value=" + item.Value.ValueJson + "],");
            }
            return sb.ToString();
        }
        public static string GetPeerName(FM.IceLink.BaseLinkArgs e)
        {
            return IceLinkUtil.GetPeerName(e.GetPeerClient().BoundRecords);
        }
        public static string GetPeerName(Dictionary<string, FM.WebSync.Record> boundRecords)
        {
            if (boundRecords == null) return string.Empty;
            if (!boundRecords.ContainsKey("user")) return string.Empty;

            var record = boundRecords["user"];
            if (record == null) return string.Empty;
            // The record holds the user as JSON, and the name returned is the DisplayName of the
            // deserialized user.
            var user = JsonConvert.DeserializeObject<obdaro.Protocol.User>(record.ValueJson);
            if (user == null) return string.Empty;
            return user.DisplayName;
        }
    }
}
