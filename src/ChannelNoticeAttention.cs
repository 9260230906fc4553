using System;
using System.Collections.Generic;

/// <summary>
/// Decides which channel-offline notices are new for the signed-in account. Notices from before
/// the sign-in are history, not alerts, so only those at or after the baseline are shown.
/// </summary>
internal sealed class ChannelNoticeAttention {
    private readonly HashSet<string> seen = new HashSet<string>();
    private string scope;
    private long baseline;

    internal void Begin(string scope, DateTimeOffset startedAt) {
        if (scope == this.scope) {
            return;
        }
        this.scope = scope;
        baseline = startedAt.ToUnixTimeMilliseconds();
        seen.Clear();
    }

    internal void Reset() {
        scope = null;
        baseline = 0;
        seen.Clear();
    }

    /// <summary>
    /// The pages come newest first, so an older page can hold new notices only while every item
    /// of this one is still at or after the baseline.
    /// </summary>
    internal bool NeedsOlderPage(string scope, object[] page) {
        if (scope == null || scope != this.scope || page.Length == 0) {
            return false;
        }
        foreach (object item in page) {
            long? created = CreatedAt(item as Dictionary<string, object>);
            if (!created.HasValue || created.Value < baseline) {
                return false;
            }
        }
        return true;
    }

    internal List<string> Accept(string scope, object[] items, bool complete) {
        List<string> channels = new List<string>();
        if (scope == null || scope != this.scope) {
            return channels;
        }
        HashSet<string> listed = new HashSet<string>();
        foreach (object item in items) {
            Dictionary<string, object> notice = item as Dictionary<string, object>;
            object id, channel;
            if (notice == null || !notice.TryGetValue("id", out id) || !(id is string)) {
                continue;
            }
            listed.Add((string)id);
            long? created = CreatedAt(notice);
            if (seen.Add((string)id) && created.HasValue && created.Value >= baseline &&
                notice.TryGetValue("channel", out channel) && channel is string) {
                channels.Add((string)channel);
            }
        }
        // Only a complete list shows which notices are gone; a partial one would forget notices
        // that simply were not read, and they would alert again.
        if (complete) {
            seen.IntersectWith(listed);
        }
        return channels;
    }

    private static long? CreatedAt(Dictionary<string, object> notice) {
        object value;
        if (notice == null || !notice.TryGetValue("createdAt", out value)) {
            return null;
        }
        if (value is int || value is long || value is decimal || value is double) {
            return Convert.ToInt64(value);
        }
        return null;
    }
}
