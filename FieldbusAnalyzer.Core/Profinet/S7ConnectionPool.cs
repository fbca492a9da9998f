using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FieldbusAnalyzer.Core.Profinet
{
    /// <summary>
    /// S7 TCP 长连接池——按 (host, port, rack, slot) 维持一条 TcpClient；
    /// 进程内一个实例即可。
    ///
    /// 调用方不再每次 new TcpClient。
    /// 一次完整的 S7 操作（COTP 引导 + PDU 收发）要独占一条流，所以用每 key 一把
    /// SemaphoreSlim 串行化。
    ///
    /// 实现："Dictionary + 内部 Slot + per-key SemaphoreSlim"——简单可读。
    ///   key = "S7|host:port|rack/slot"
    ///   value = Slot { Tcp, Stream, SemaphoreSlim, Connector }
    /// </summary>
    public sealed class S7ConnectionPool : IDisposable
    {
        public static readonly S7ConnectionPool Instance = new S7ConnectionPool();

        private bool _disposed;
        private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
        private readonly object _dictLock = new object();

        private S7ConnectionPool() { }

        /// <summary>
        /// 在 per-key 信号量内执行一段 S7 操作：
        ///   1) 自动建连（按 connector）
        ///   2) 把 NetworkStream 交给 action 用
        ///   3) IO 失败时 Drop 流/客户端，下次重建
        /// </summary>
        public async Task<T> UseAsync<T>(
            string key,
            Func<(TcpClient tcp, NetworkStream stream)> connector,
            Func<NetworkStream, T> action)
        {
            Slot slot;
            lock (_dictLock)
            {
                if (!_slots.TryGetValue(key, out slot))
                {
                    slot = new Slot();
                    _slots[key] = slot;
                }
                // The connector is replaced on every call, so a reconnect uses the factory from
                // the latest caller for this key, not the one that created the slot.
                slot.Connector = connector;
            }

            // One permit per key: only one operation holds a given connection at a time, while
            // different keys run in parallel. The dictionary lock is released first so a slow
            // operation never blocks lookups.
            await slot.Sem.WaitAsync().ConfigureAwait(false);
            try
            {
                var s = EnsureStream(slot);
                try { return action(s); }
                catch
                {
                    // Any exception from the action drops the connection, since the stream may
                    // hold a half-read reply; the next call reconnects.
                    Drop(slot);
                    throw;
                }
            }
            finally
            {
                slot.Sem.Release();
            }
        }

        /// <summary>外部明确要求关闭某条 key。</summary>
        public void Invalidate(string key)
        {
            lock (_dictLock)
            {
                // Drop runs without taking the slot semaphore, so it can dispose a stream an
                // operation is still using; that operation then fails and drops again.
                if (_slots.TryGetValue(key, out var s)) Drop(s);
            }
        }

        private static NetworkStream EnsureStream(Slot slot)
        {
            // live + alive：直接复用
            if (slot.Tcp != null && slot.Stream != null && IsAlive(slot.Tcp))
                return slot.Stream;

            // 死连接：先 drop 再重连
            Drop(slot);

            // If the connector throws, the slot stays empty and the exception reaches the caller;
            // the semaphore is still released by UseAsync.
            var (tcp, stream) = slot.Connector();
            slot.Tcp = tcp;
            slot.Stream = stream;
            return stream;
        }

        /// <summary>
        /// 探测 TCP 连接是否仍然可用。
        /// 判据：Connected=true，且 Poll(SelectRead) 返回 false 或仍有未读数据（Available != 0）。
        /// </summary>
        private static bool IsAlive(TcpClient tcp)
        {
            try
            {
                if (!tcp.Connected) return false;
                // SelectRead 返回 true 表示对端主动关了或者有数据可读
                // 此时若 Available != 0 说明只是有未读数据，连接仍然可用
                return !tcp.Client.Poll(0, SelectMode.SelectRead) || tcp.Available != 0;
            }
            catch { return false; }
        }

        private static void Drop(Slot slot)
        {
            // Each dispose is guarded separately so a failure in one never skips the other or the
            // nulling below.
            try { slot.Stream?.Dispose(); } catch { }
            try { slot.Tcp?.Dispose(); } catch { }
            slot.Stream = null;
            slot.Tcp = null;
            // 保留 slot、Sem 和 Connector——下次复用
        }

        public void Dispose()
        {
            // A second Dispose is a no-op. Slots are not marked, so a later UseAsync can still
            // create and connect a new slot.
            if (_disposed) return;
            _disposed = true;

            lock (_dictLock)
            {
                foreach (var s in _slots.Values) Drop(s);
                _slots.Clear();
            }
        }

        private sealed class Slot
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public Func<(TcpClient tcp, NetworkStream stream)> Connector;
            public readonly SemaphoreSlim Sem = new SemaphoreSlim(1, 1);
        }
    }
}
