using System.Collections.Generic;

namespace BloodMagicCompanion
{
    internal enum RewardRoute { None, LocalCaster, RemoteCaster }

    internal static class RewardRouting
    {
        internal static RewardRoute Select(bool active, bool blocked, bool self, int level, long owner,
            bool routed)
        {
            if (!active || blocked) return RewardRoute.None;
            if (self) return RewardRoute.LocalCaster;
            // Level 3 is what Advertise writes for a client that is ready to credit reports.
            return level == 3 && owner != 0 && routed ? RewardRoute.RemoteCaster : RewardRoute.None;
        }
    }

    internal sealed class ReceiptLedger
    {
        private readonly float capacity;
        private readonly HashSet<string> seen = new HashSet<string>();
        private readonly Queue<KeyValuePair<string, float>> order = new Queue<KeyValuePair<string, float>>();
        private float held;

        internal ReceiptLedger(int capacity)
        {
            this.capacity = capacity;
        }

        /// <summary>
        /// True the first time a sender gives a receipt. Each receipt takes its weight of the
        /// capacity, and the oldest are forgotten first once the total passes it.
        /// </summary>
        internal bool Accept(long sender, string receipt, float weight)
        {
            // A long holds no '/', so the key cannot collide across senders.
            string key = sender + "/" + receipt;
            if (!seen.Add(key)) return false;
            order.Enqueue(new KeyValuePair<string, float>(key, weight));
            held += weight;
            while (held > capacity)
            {
                KeyValuePair<string, float> oldest = order.Dequeue();
                seen.Remove(oldest.Key);
                held -= oldest.Value;
            }
            return true;
        }

        internal void Clear()
        {
            seen.Clear();
            order.Clear();
            held = 0f;
        }

        internal static bool IsAuthorizedSender(long sender, long? owner)
        {
            return owner.HasValue && owner.Value == sender;
        }
    }
}
