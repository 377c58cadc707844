/*
 * Builds a Windows Filtering Platform rule set from a list of kill-switch rules and installs it as
 * one transaction. Engage opens an engine session, begins a transaction, adds one sublayer and
 * then one filter per rule, and commits. With dryRun it aborts instead. Condition turns each rule
 * into at most one filter condition. Every unmanaged buffer created along the way goes into one of
 * two lists, which are released in a finally block on every path. The returned object owns the
 * engine handle, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Dalsavik.Windows.Core;

namespace Dalsavik.Windows.Service;

// The privileged helper owns one Windows Filtering Platform transaction: the
// complete rule set appears atomically, and its dynamic session carries the
// permit→block sublayer down with the service if that owner dies.
internal sealed class WfpKillSwitch : IDisposable
{
    /// <summary>
    /// Layer keys. Layer picks one of these four from a rule's V6 and Inbound flags.
    /// </summary>
    private static readonly Guid ConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid ConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    private static readonly Guid AcceptV4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    private static readonly Guid AcceptV6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");
    /// <summary>
    /// Condition field keys. Condition puts one of these into a filter's condition.
    /// </summary>
    private static readonly Guid AppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    private static readonly Guid RemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    private static readonly Guid LocalAddress = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
    private static readonly Guid RemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    private static readonly Guid Flags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    /// <summary>
    /// Engine handle from FwpmEngineOpen0. Zero means never opened or already closed.
    /// </summary>
    private nint engine;
    /// <summary>
    /// Counts filters added without error. After a dry run it still holds that count, even though
    /// the transaction was aborted and the engine closed.
    /// </summary>
    public int Filters { get; private set; }

    /// <summary>
    /// The call order is open, begin, sublayer, filters, then commit or abort. Any failed step
    /// throws, and the catch disposes the half-built object before rethrowing.
    /// </summary>
    public static WfpKillSwitch Engage(
        IReadOnlyList<KillSwitchRule> rules,
        bool dryRun = false)
    {
        var protection = new WfpKillSwitch();
        // strings collects every AllocHGlobal block: names, conditions and address buffers. appIds
        // collects blocks returned by FwpmGetAppIdFromFileName0, which must be freed with
        // FwpmFreeMemory0 instead. Both stay alive until the native calls that read them have
        // returned.
        var strings = new List<nint>(); var appIds = new List<nint>();
        try
        {
            var session = new Session { flags = 1, display = new DisplayData { name = Text("Dalsavik VPN kill switch", strings) } };
            Check(
                FwpmEngineOpen0(null, uint.MaxValue, nint.Zero, ref session, out protection.engine),
                "engine_open");
            Check(FwpmTransactionBegin0(protection.engine, 0), "transaction_begin");
            // A fresh sublayer key on each call. Every filter below points at it through subLayer.
            var sublayerKey = Guid.NewGuid();
            var subLayer = new SubLayer
            {
                key = sublayerKey,
                display = new DisplayData { name = Text("Dalsavik VPN kill switch", strings) },
                weight = ushort.MaxValue,
            };
            Check(FwpmSubLayerAdd0(protection.engine, ref subLayer, nint.Zero), "sublayer_add");
            foreach (var rule in rules)
            {
                var condition = Condition(rule, strings, appIds);
                var filter = new Filter
                {
                    key = Guid.NewGuid(),
                    display = new DisplayData
                    { name = Text($"Dalsavik VPN kill switch: {(rule.Permit ? "permit" : "block")} {rule.Kind}", strings) },
                    layer = Layer(rule),
                    subLayer = sublayerKey,
                    weight = new Value { type = 1, value = new Union8 { u8 = (byte)(rule.Permit ? 15 : 0) } },
                    action = new FilterAction { type = rule.Permit ? 0x00001002u : 0x00001001u },
                };
                // A null condition (kind "all") leaves numConditions at 0, so the filter matches
                // all traffic on its layer.
                if (condition is { } item)
                {
                    // The condition is marshalled into unmanaged memory because Filter holds only
                    // a pointer to it. The block is listed in strings so the finally block frees
                    // it.
                    var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<FilterCondition>());
                    strings.Add(pointer); Marshal.StructureToPtr(item, pointer, false);
                    filter.numConditions = 1; filter.conditions = pointer;
                }
                Check(FwpmFilterAdd0(protection.engine, ref filter, nint.Zero, out _),
                    $"filter_add_{rule.Kind}{(rule.V6 ? "_v6" : "_v4")}{(rule.Inbound ? "_in" : "_out")}");
                protection.Filters++;
            }
            if (dryRun)
            {
                // The abort result is ignored. Dispose then zeroes engine, so the returned object
                // holds no handle.
                _ = FwpmTransactionAbort0(protection.engine);
                protection.Dispose();
            }
            else Check(FwpmTransactionCommit0(protection.engine), "transaction_commit");
            return protection;
        }
        catch
        {
            protection.Dispose();
            throw;
        }
        finally
        {
            // This runs after commit, abort or an exception alike.
            foreach (var value in strings) Marshal.FreeHGlobal(value);
            foreach (var value in appIds)
            {
                // The copy is needed because a foreach iteration variable cannot be passed by ref.
                var memory = value;
                FwpmFreeMemory0(ref memory);
            }
        }
    }

    /// <summary>
    /// Interlocked.Exchange hands the handle to exactly one caller, so repeated or concurrent
    /// Dispose calls close the engine at most once. The close result is discarded.
    /// </summary>
    public void Dispose()
    {
        var handle = Interlocked.Exchange(ref engine, nint.Zero);
        if (handle != nint.Zero) _ = FwpmEngineClose0(handle);
    }

    /// <summary>
    /// A nonzero status becomes an exception naming the step. For example, status 5 at
    /// transaction_begin gives "kill_switch_unavailable:transaction_begin:0x00000005".
    /// </summary>
    private static void Check(uint code, string step)
    {
        if (code != 0) throw new InvalidOperationException($"kill_switch_unavailable:{step}:0x{code:X8}");
    }

    /// <summary>
    /// Allocates a UTF-16 copy and records it in the caller's list. The caller frees it.
    /// </summary>
    private static nint Text(string text, List<nint> memory)
    {
        var pointer = Marshal.StringToHGlobalUni(text); memory.Add(pointer); return pointer;
    }

    /// <summary>
    /// V6 picks the IPv4 or IPv6 pair, and Inbound picks the accept layer over the connect layer.
    /// </summary>
    private static Guid Layer(KillSwitchRule rule) => rule.V6
        ? (rule.Inbound ? AcceptV6 : ConnectV6)
        : (rule.Inbound ? AcceptV4 : ConnectV4);

    /// <summary>
    /// Each rule kind maps to exactly one condition, or to none for "all". An unknown kind throws.
    /// Malformed rule.Value text makes the Parse calls throw, which also aborts Engage.
    /// </summary>
    private static FilterCondition? Condition(KillSwitchRule rule, List<nint> memory, List<nint> appIds)
    {
        switch (rule.Kind)
        {
            case "all":
                return null;
            case "app":
                Check(FwpmGetAppIdFromFileName0(rule.Value, out var appId), "app_id");
                // The app id is recorded before returning, so it is freed even if a later filter
                // add fails.
                appIds.Add(appId);
                return new FilterCondition
                {
                    field = AppId,
                    value = new Value { type = 12, value = new Union8 { ptr = appId } },
                };
            case "loopback":
                return new FilterCondition
                {
                    field = Flags,
                    match = 6,
                    value = new Value { type = 3, value = new Union8 { u32 = 1 } },
                };
            case "remote_port":
                return new FilterCondition
                {
                    field = RemotePort,
                    value = new Value
                    {
                        type = 2,
                        value = new Union8
                        { u16 = ushort.Parse(rule.Value, CultureInfo.InvariantCulture) },
                    },
                };
            case "local":
            case "remote":
                var address = IPAddress.Parse(rule.Value);
                var field = rule.Kind == "local" ? LocalAddress : RemoteAddress;
                // An IPv6 address is passed as a pointer to a copy of its bytes in unmanaged
                // memory. An IPv4 address is stored inline as a packed uint.
                return rule.V6
                    ? new FilterCondition
                    {
                        field = field,
                        value = new Value
                        { type = 11, value = new Union8 { ptr = Bytes(address.GetAddressBytes(), memory) } },
                    }
                    : new FilterCondition
                    {
                        field = field,
                        value = new Value { type = 3, value = new Union8 { u32 = IPv4(address) } },
                    };
            case "remote_net":
                // Expects "address/prefix". A value without '/' makes parts[1] throw.
                var parts = rule.Value.Split('/');
                var network = IPAddress.Parse(parts[0]);
                var prefix = int.Parse(parts[1], CultureInfo.InvariantCulture);
                if (rule.V6)
                {
                    // 16 address bytes followed by the prefix length in the last byte.
                    var range = new byte[17];
                    network.GetAddressBytes().CopyTo(range, 0);
                    range[16] = (byte)prefix;
                    return new FilterCondition
                    {
                        field = RemoteAddress,
                        value = new Value
                        { type = 0x101, value = new Union8 { ptr = Bytes(range, memory) } },
                    };
                }
                var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
                // 8 bytes: the masked address at offset 0 and the mask at offset 4, both in host
                // byte order from BitConverter.
                var value = new byte[8];
                BitConverter.GetBytes(IPv4(network) & mask).CopyTo(value, 0);
                BitConverter.GetBytes(mask).CopyTo(value, 4);
                return new FilterCondition
                {
                    field = RemoteAddress,
                    value = new Value
                    { type = 0x100, value = new Union8 { ptr = Bytes(value, memory) } },
                };
            default:
                throw new InvalidOperationException($"kill_switch_unavailable:unknown_rule:{rule.Kind}");
        }
    }

    /// <summary>
    /// Copies the array into a new unmanaged block that the caller's list will free.
    /// </summary>
    private static nint Bytes(byte[] bytes, List<nint> memory)
    {
        var pointer = Marshal.AllocHGlobal(bytes.Length); memory.Add(pointer);
        Marshal.Copy(bytes, 0, pointer, bytes.Length); return pointer;
    }

    internal static uint IPv4(IPAddress ip)
    {
        var value = ip.GetAddressBytes();
        return ((uint)value[0] << 24) | ((uint)value[1] << 16) | ((uint)value[2] << 8) | value[3];
    }

    /// <summary>
    /// Each import returns a status code that Check treats as success only when it is 0. Unicode
    /// marshals the string arguments as UTF-16.
    /// </summary>
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineOpen0", CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string server, uint authnService, nint authIdentity, ref Session session, out nint engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineClose0")]
    private static extern uint FwpmEngineClose0(nint engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionBegin0")]
    private static extern uint FwpmTransactionBegin0(nint engine, uint flags);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionCommit0")]
    private static extern uint FwpmTransactionCommit0(nint engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmTransactionAbort0")]
    private static extern uint FwpmTransactionAbort0(nint engine);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmSubLayerAdd0")]
    private static extern uint FwpmSubLayerAdd0(nint engine, ref SubLayer subLayer, nint security);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFilterAdd0")]
    private static extern uint FwpmFilterAdd0(nint engine, ref Filter filter, nint security, out ulong id);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmGetAppIdFromFileName0", CharSet = CharSet.Unicode)]
    private static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);
    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmFreeMemory0")]
    private static extern void FwpmFreeMemory0(ref nint memory);

    // Field order follows <fwpmtypes.h>/<fwptypes.h> exactly; every enum that isn't
    // listed explicitly is 32 bits in C, so no `: uint` backing types appear here.
    private struct Session
    { public Guid key; public DisplayData display; public uint flags; public uint txnWaitTimeout; public uint processId; public nint sid; public nint username; public int kernelMode; }
    /// <summary>
    /// Pointers to unmanaged strings from Text. description is never set, so it stays zero.
    /// </summary>
    private struct DisplayData { public nint name; public nint description; }
    private struct SubLayer
    { public Guid key; public DisplayData display; public uint flags; public nint providerKey; public ByteBlob providerData; public ushort weight; }
    private struct ByteBlob { public uint size; public nint data; }
    /// <summary>
    /// Engage fills only key, display, layer, subLayer, weight, numConditions, conditions and
    /// action. All other fields stay zeroed.
    /// </summary>
    private struct Filter
    {
        public Guid key; public DisplayData display; public uint flags;
        public nint providerKey; public ByteBlob providerData; public Guid layer;
        public Guid subLayer; public Value weight; public uint numConditions;
        public nint conditions; public FilterAction action; public Context16 context;
        public nint reserved; public ulong filterId; public Value effectiveWeight;
    }
    /// <summary>
    /// A type tag followed by an 8-byte union. Each caller writes only the union member that goes
    /// with the tag it sets.
    /// </summary>
    private struct Value { public uint type; public Union8 value; }
    /// <summary>
    /// Every member sits at offset 0 in a fixed 8-byte size, so writing u8, u16 or u32 leaves the
    /// remaining bytes zero from default initialisation.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    private struct Union8
    {
        [FieldOffset(0)] public ulong u64; [FieldOffset(0)] public nint ptr;
        [FieldOffset(0)] public uint u32; [FieldOffset(0)] public ushort u16; [FieldOffset(0)] public byte u8;
    }
    /// <summary>
    /// Sixteen bytes held as two ulongs. They are left zero.
    /// </summary>
    private struct Context16 { public ulong low; public ulong high; }
    private struct FilterCondition { public Guid field; public uint match; public Value value; }
    /// <summary>
    /// type comes from rule.Permit. filterType is left as an empty Guid.
    /// </summary>
    private struct FilterAction { public uint type; public Guid filterType; }
}
