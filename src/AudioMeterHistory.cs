/*
 * Carries meter energy packets from a publishing side to a reading side through a fixed ring of
 * 512 slots. Publish claims an id, fills its slot, then advances the published mark; Read sums
 * every slot from its last position up to that mark.
 */
using System.Threading;

namespace ElmeLix
{
    // Lock-free ring of meter packets. The reader sums every packet published
    // since its last read; overwritten or torn packets are counted as dropped.
    internal sealed class AudioMeterHistory
    {
        /// <summary>
        /// Capacity must stay a power of two so that id &amp; Mask picks the slot; id 513 lands in
        /// slot 1 and reuses the slot of id 1.
        /// </summary>
        private const int Capacity = 512, Mask = Capacity - 1;
        private long m_next, m_published, m_consumed;
        private readonly Packet[] m_packets = new Packet[Capacity];
        private struct Packet { internal long Version; internal double InputEnergy, OutputEnergy; internal int Samples; }
        internal void Publish(double inputEnergy, double outputEnergy, int samples)
        {
            long id = Interlocked.Increment(ref m_next);
            int i = (int)(id & Mask);
            // A negative version marks the slot as mid-write, so a reader counts that packet as
            // dropped instead of summing half-written fields.
            Volatile.Write(ref m_packets[i].Version, -id);
            m_packets[i].InputEnergy = inputEnergy;
            m_packets[i].OutputEnergy = outputEnergy;
            m_packets[i].Samples = samples;
            Volatile.Write(ref m_packets[i].Version, id);
            Volatile.Write(ref m_published, id);
        }
        internal void Read(out double input, out double output, out long samples, out long dropped)
        {
            input = output = 0d; samples = dropped = 0L;
            long tail = Volatile.Read(ref m_published);
            if (tail <= m_consumed) return;
            long id = m_consumed + 1L;
            // Ids older than the newest 512 are already overwritten: with nothing consumed and
            // tail 1000, 488 are counted dropped and reading starts at id 489.
            if (tail - id >= Capacity) { dropped += tail - Capacity + 1L - id; id = tail - Capacity + 1L; }
            for (; id <= tail; id++)
            {
                int i = (int)(id & Mask);
                if (Volatile.Read(ref m_packets[i].Version) != id) { dropped++; continue; }
                double inE = m_packets[i].InputEnergy, outE = m_packets[i].OutputEnergy;
                int count = m_packets[i].Samples;
                // The second check catches a slot rewritten while its fields were being copied.
                if (Volatile.Read(ref m_packets[i].Version) != id) { dropped++; continue; }
                input += inE; output += outE; samples += count;
            }
            m_consumed = tail;
        }
    }
}
