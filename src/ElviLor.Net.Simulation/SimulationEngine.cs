/*
 * Routes simulated samples between registered simulation units and network channels or transports,
 * with per-domain routing. Inbound samples from Read are matched to one unit by sample type and
 * domain, retained, and posted to that unit's ordered queue. The shared MessageProcessor drains
 * those queues: it records subscriptions, pushes each message to the Messages stream, and releases
 * the sample. Outbound writes prefer a connected TCP channel for the domain, else broadcast to
 * channel groups with a fallback to domain 0, then update monitoring and recording. Each
 * registration adds a teardown entry to one composite, so disposal removes units, queues,
 * recorders and slots, and shuts down an executor the engine created.
 */
using ElviLor.Enc.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// Run state, unit registration and transport bookkeeping are each guarded by their own lock
/// object, while the lookup tables are concurrent dictionaries read without locks.
/// </summary>
public class SimulationEngine : DisposableBase, ISimulationEngineInternal, ISimulationEngine
{
    /// <summary>
    /// May be null; Read and WriteAsync skip monitoring when no unit is registered, and disposal
    /// sets it back to null.
    /// </summary>
    private IMonitoringUnit monitoringUnit;
    /// <summary>
    /// Decides whether the current monitoring unit is disposed, both when it is replaced and when
    /// the engine is disposed.
    /// </summary>
    private bool _ownsMonitoringUnit;
    private readonly IEventExecutor _executor;
    /// <summary>
    /// Synchronized wrapper over _messages, so OnNext calls arriving from several unit queues at
    /// once are serialized before reaching subscribers.
    /// </summary>
    private readonly ISubject<ISimulatedMessage> _syncMessages;
    protected IEventExecutor Executor => _executor;

    /// <summary>모니터링 유닛 등록 - transferOwnership이면 엔진 해제 시 함께 해제합니다.</summary>
    public virtual ISimulationEngine RegisterMonitoring(IMonitoringUnit unit, bool transferOwnership = true)
    {
        ArgumentNullException.ThrowIfNull(unit);

        // 이전 모니터링이 수명 소유 대상이면 해제한 뒤 반환
        var previous = monitoringUnit;
        var previousOwned = _ownsMonitoringUnit;

        monitoringUnit = unit;
        _ownsMonitoringUnit = transferOwnership;

        // The reference check keeps a re-registered unit alive: RegisterMonitoring(a) followed by
        // RegisterMonitoring(a, false) does not dispose a, but the engine stops owning it.
        if (previousOwned && previous is not null && !ReferenceEquals(previous, unit))
            previous.Dispose();

        return this;
    }

    #region Simulation Units
    protected ConcurrentDictionary<ISimulationUnitMetadata, ISimulationUnit> SimulationUnitDicts => _simulationUnitDicts;
    /// <summary>
    /// Keyed by the unit viewed as its metadata, so whether a second unit counts as a duplicate
    /// depends on that type's equality.
    /// </summary>
    private readonly ConcurrentDictionary<ISimulationUnitMetadata, ISimulationUnit> _simulationUnitDicts = [];
    protected ConcurrentDictionary<Type, IRecordingUnit> RecordingUnitDicts => _recordingUnitDicts;
    /// <summary>
    /// One recorder per exact sample type; lookups use sample.GetType(), so a recorder for a base
    /// type does not see derived samples.
    /// </summary>
    private readonly ConcurrentDictionary<Type, IRecordingUnit> _recordingUnitDicts = [];

    /// <summary>도메인별 입력 유닛 해결 - 도메인 슬롯이 채워지기 전까지 Read는 비용 없이 버려집니다.</summary>
    protected ConcurrentDictionary<Type, ConcurrentDictionary<int, ISimulationUnit>> InputUnits { get; } = [];

    /// <summary>유닛별 메시지 순서를 보장하는 큐 - 도메인을 넘어선 순서 보장은 없습니다.</summary>
    protected ConcurrentDictionary<ISimulationUnit, IAsyncBufferedQueue<SimulatedMessage>> SimulatedMessageQueue { get; } = [];
    /// <summary>
    /// A single handler instance is attached to every unit queue, so all queues funnel into the
    /// same record-publish-release logic.
    /// </summary>
    protected ActionHandler<SimulatedMessage> MessageProcessor { get; }
    #endregion

    /// <summary>
    /// Domain 0 is created in the constructor and serves as the fallback group for domains without
    /// their own group.
    /// </summary>
    protected ConcurrentDictionary<int, IChannelGroup> ChannelGroup { get; } = [];
    private readonly CompositeDisposable _disposables = [];

    /// <summary>시뮬레이션 유닛 등록 - 유닛별 순서 큐와 도메인별 입력 슬롯을 준비합니다.</summary>
    public virtual ISimulationEngine RegisterUnit(ISimulationUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);

        ISimulationUnitMetadata metadata = unit;
        // A duplicate registration returns early, without binding, creating a queue or claiming
        // input slots.
        if (!SimulationUnitDicts.TryAdd(metadata, unit))
            return this;

        unit.Bind(this);

        // 큐가 버린 메시지는 참조를 해제한다
        var queue = new AsyncBufferedQueue<SimulatedMessage>
        {
            DropHandler = dropped => (dropped.Sample as IReferenceCounted)?.Release()
        };
        // Queue items are passed to MessageProcessor; the DropHandler above releases any sample
        // the queue discards instead of handling it.
        queue.RegisterHandler(MessageProcessor);
        SimulatedMessageQueue[unit] = queue;

        if (metadata.InputType is not null)
        {
            // Input slots are created lazily per input type; a unit with no input type never
            // receives Read samples.
            var unitsByDomain = InputUnits.GetOrAdd(metadata.InputType, _ => new ConcurrentDictionary<int, ISimulationUnit>());

            // 대상 도메인이 없는 유닛은 도메인 0 슬롯에 등록
            if (unit.TargetDomains.IsEmpty)
            {
                // The first unit claims slot 0 for this input type; any later unit is kept
                // registered but only gets a warning and no input.
                if (!unitsByDomain.TryAdd(0, unit))
                    System.Diagnostics.Trace.TraceWarning($"[SimulationEngine] {metadata.InputType} 도메인 0의 입력 슬롯이 이미 사용 중 — 이 유닛은 입력을 받지 못합니다.");
            }
            else
            {
                // A unit can occupy several slots: targets on domains 1 and 2 claim slots 1 and 2,
                // and each slot already held by another unit is skipped with a warning.
                foreach (var target in unit.TargetDomains)
                {
                    if (!unitsByDomain.TryAdd(target.Domain, unit))
                        System.Diagnostics.Trace.TraceWarning($"[SimulationEngine] {metadata.InputType} 도메인 {target.Domain}의 입력 슬롯이 이미 사용 중 — 이 유닛은 해당 도메인 입력을 받지 못합니다.");
                }
            }
        }

        // 엔진 해제 시 유닛, 순서 큐, 입력 슬롯을 함께 정리한다
        _disposables.Add(new CompositeDisposable(
            new DictionaryRemovalToken<ISimulationUnitMetadata, ISimulationUnit>(_simulationUnitDicts, metadata),
            Disposable.Create(() =>
            {
                // Teardown order is queue, then input slots, then the unit itself, so no new
                // message can be routed to a unit after it is disposed.
                if (SimulatedMessageQueue.TryRemove(unit, out var unitQueue))
                    unitQueue.Dispose();

                if (metadata.InputType is not null && InputUnits.TryGetValue(metadata.InputType, out var slots))
                {
                    // Removing entries while enumerating is permitted for ConcurrentDictionary;
                    // only slots still pointing at this exact unit are cleared.
                    foreach (var slot in slots)
                        if (ReferenceEquals(slot.Value, unit))
                            slots.TryRemove(slot);
                }

                // The unit is disposed here, so the engine owns the lifetime of every unit
                // registered successfully.
                unit.Dispose();
            })));

        // Checked under the same lock as SimulationStart and SimulationStop, so a unit registered
        // while the engine runs is started immediately.
        lock (_runSync)
        {
            if (IsRunning)
                unit.SimulationStart();
        }

        return this;
    }

    /// <summary>형식별 메시지 기록 유닛 등록</summary>
    public virtual ISimulationEngine RegisterRecorder(IRecordingUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);

        // The recorder's Type is the lookup key for samples, so a null Type is rejected before
        // anything is stored.
        var type = unit.Type
            ?? throw new ArgumentException("RecordingUnit.Type must be set before registration.", nameof(unit));

        // On a duplicate type the passed unit is neither stored nor disposed; the existing
        // recorder keeps the slot.
        if (!RecordingUnitDicts.TryAdd(type, unit))
        {
            // 소유권은 전달한 호출자에게 있으므로 해제하지 않는다.
            System.Diagnostics.Trace.TraceWarning($"[SimulationEngine] {type} 기록 유닛이 이미 등록되어 있어 무시됩니다. 전달한 유닛의 해제는 호출자 책임입니다.");
            return this;
        }

        // 등록된 기록 유닛의 수명은 엔진이 소유합니다 - 엔진 해제 시 제거하고 해제합니다
        _disposables.Add(new CompositeDisposable(
            new DictionaryRemovalToken<Type, IRecordingUnit>(_recordingUnitDicts, type),
            Disposable.Create(unit.Dispose)));

        // Update runs only after the recorder is stored and its teardown is queued.
        unit.Update();

        return this;
    }

    #region Channel, Transport

    /// <summary>TCP 발행 시 연결 도메인 채널을 우선 사용할지 여부</summary>
    public bool UseConnectedDomain { get; set; } = true;

    /// <summary>
    /// Filled through UpdateConnectedDomain; consulted only by TCP writes when UseConnectedDomain
    /// is true.
    /// </summary>
    protected ConcurrentDictionary<int, IChannel> ConnectedDomain { get; } = [];

    /// <summary>도메인에 연결된 채널이 있는지 확인</summary>
    public virtual bool IsConnectedDomain(int domain) => ConnectedDomain.ContainsKey(domain);

    /// <summary>등록된 트랜스포트 채널 - 도메인별 독립 라이프사이클</summary>
    private readonly ConcurrentDictionary<(ITransport Transport, int Domain), (IChannel Channel, bool Owned)> _transportChannels = [];
    /// <summary>
    /// Serializes AddTransport, RemoveTransport and disposal so a replace or detach of one
    /// (transport, domain) key is atomic.
    /// </summary>
    private readonly object _transportSync = new();

    /// <summary>채널 그룹을 도메인에 추가</summary>
    ISimulationEngine ISimulationEngineInternal.AddChannelGroup(IChannelGroup group, int domain)
    {
        // Each member channel joins the domain's group individually, creating that group on first
        // use.
        foreach (var channel in group)
            AddChannelInternal(channel, domain);

        return this;
    }

    /// <summary>채널 그룹을 도메인에서 제거</summary>
    ISimulationEngine ISimulationEngineInternal.RemoveChannelGroup(IChannelGroup group, int domain)
    {
        foreach (var channel in group)
            RemoveChannelInternal(channel, domain);

        return this;
    }

    /// <summary>채널을 도메인에 추가</summary>
    ISimulationEngine ISimulationEngineInternal.AddChannel(IChannel channel, int domain)
    {
        AddChannelInternal(channel, domain);
        return this;
    }

    private void AddChannelInternal(IChannel channel, int domain) => EnsureChannelGroup(domain).Add(channel);

    /// <summary>
    /// Groups share the engine's executor; overriding this changes how every domain group is
    /// created.
    /// </summary>
    protected virtual IChannelGroup EnsureChannelGroup(int domain) => ChannelGroup.GetOrAdd(domain, _ => new DefaultChannelGroup(Executor));

    /// <summary>채널을 도메인에서 제거</summary>
    ISimulationEngine ISimulationEngineInternal.RemoveChannel(IChannel channel, int domain)
    {
        RemoveChannelInternal(channel, domain);
        return this;
    }

    /// <summary>
    /// A domain with no group is a no-op; removal never creates a group.
    /// </summary>
    private void RemoveChannelInternal(IChannel channel, int domain)
    {
        if (ChannelGroup.TryGetValue(domain, out var group))
            group.Remove(channel);
    }

    /// <summary>트랜스포트를 채널처럼 도메인에 등록</summary>
    public virtual ISimulationEngine AddTransport(ITransport transport, ChannelType channelType, int domain = 0)
    {
        ArgumentNullException.ThrowIfNull(transport);

        var key = (transport, domain);
        // Ownership is decided before the adapter is built: only a channel the engine creates here
        // is treated as owned.
        var owned = transport.Channel is null;

        // 채널이 없으면 어댑터를 만들어 엔진이 소유하고, 트랜스포트가 가진 채널은 호출자가 소유한다
        var channel = transport.Channel ?? new TransportChannelAdapter(transport, channelType);
        // An existing ChannelType is preserved; the argument only fills in a channel whose type is
        // still None.
        if (channel.ChannelType == ChannelType.None)
            channel.ChannelType = channelType;
        if (!channel.Registered)
        {
            // Registration happens only when the executor is an event loop; otherwise the channel
            // is added to the group still unregistered.
            if (Executor is IEventLoop eventLoop)
            {
                // 미등록 채널은 실행기의 이벤트 루프에 등록한다
                var registration = channel.RegisterAsync(eventLoop);

                // 등록 실패는 관찰하여 추적 로그로 남긴다
                registration.ContinueWith(
                    t => System.Diagnostics.Trace.TraceError($"[SimulationEngine] 채널 등록 실패 — transport를 먼저 열었는지(Bind/Connect) 확인하십시오: {t.Exception?.GetBaseException()}"),
                    default,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
        }

        lock (_transportSync)
        {
            // Registering a different channel under the same key first detaches the old one,
            // including deregistration if the engine owned it.
            if (_transportChannels.TryGetValue(key, out var previous) && previous.Channel != channel)
                DetachTransportChannel(previous, domain);

            // 교체 후에도 기존 소유권 플래그가 남아 어댑터를 해제하지 않도록 갱신한다
            _transportChannels[key] = (channel, owned);
            // The channel is added to the domain group inside the lock, so the stored entry and
            // group membership change together.
            AddChannelInternal(channel, domain);
        }

        return this;
    }

    /// <summary>도메인별로 등록된 트랜스포트를 해제</summary>
    public virtual ISimulationEngine RemoveTransport(ITransport transport, int domain = 0)
    {
        ArgumentNullException.ThrowIfNull(transport);

        lock (_transportSync)
        {
            // Unknown keys are ignored, so removing an already removed transport does nothing.
            if (_transportChannels.TryRemove((transport, domain), out var entry))
                DetachTransportChannel(entry, domain);
        }

        return this;
    }

    /// <summary>
    /// Drops the channel from its group and from every connected domain; the remaining steps apply
    /// only to owned channels.
    /// </summary>
    private void DetachTransportChannel((IChannel Channel, bool Owned) entry, int domain)
    {
        RemoveChannelInternal(entry.Channel, domain);
        RemoveConnectedDomainInternal(entry.Channel);

        if (!entry.Owned)
            return;

        // 채널 자신의 EventLoop에서 등록 해제한다 - 루프 밖이면 해당 루프로 넘긴다
        if (entry.Channel.Registered && entry.Channel.EventLoop is { } loop)
        {
            // Deregistration must run on the channel's own loop; when called from another thread
            // it is queued there with the channel passed as state.
            if (loop.IsEventLoop)
                ObserveDeregisterFailure(entry.Channel.DeregisterAsync());
            else
                loop.Execute(static state => ObserveDeregisterFailure(((IChannel)state).DeregisterAsync()), entry.Channel);
        }

        // 소유한 어댑터는 다시 열 수 있도록 transport를 분리하며,
        // 명시적으로 등록한 채널은 호출자가 소유권을 유지한다
        if (entry.Channel.Transport is not null)
            entry.Channel.Transport = null;
    }

    protected virtual ChannelType ResolveChannelType(ITransport transport) => ResolveChannelType(transport, 0);

    /// <summary>
    /// Resolution order is the exact key, then the same transport on any domain, then the
    /// transport's own type. Example: registered only on domain 3 as UDP, a domain-0 lookup still
    /// returns UDP.
    /// </summary>
    protected virtual ChannelType ResolveChannelType(ITransport transport, int domain)
    {
        if (_transportChannels.TryGetValue((transport, domain), out var entry))
            return entry.Channel.ChannelType;

        // 다른 도메인으로 등록된 같은 transport가 있으면 그 채널 형식으로 해석
        foreach (var kv in _transportChannels)
        {
            if (ReferenceEquals(kv.Key.Transport, transport))
                return kv.Value.Channel.ChannelType;
        }

        return transport.TransportChannelType;
    }
    #endregion

    public IMonitoringUnit MonitoringUnit => monitoringUnit;

    /// <summary>
    /// A null executor makes the engine create and own a single-thread loop; a supplied executor is
    /// never shut down by the engine.
    /// </summary>
    public SimulationEngine(IEventExecutor executor)
    {
        if (executor is null)
        {
            var ownedExecutor = new SingleThreadEventLoop();
            _executor = ownedExecutor;

            // 생성한 실행기만 해제하고, 컨슈머가 전달한 실행기 소유권은 존중
            _disposables.Add(Disposable.Create(() =>
                ownedExecutor.ShutdownGracefullyAsync().ContinueWith(
                    t => System.Diagnostics.Trace.TraceError($"[SimulationEngine] 실행기 종료 실패: {t.Exception?.GetBaseException()}"),
                    default,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default)));
        }
        else
            _executor = executor;

        // _messages is a field initializer, so it already exists when the wrapper is built here.
        _syncMessages = Subject.Synchronize<ISimulatedMessage>(_messages);

        // Ensures the fallback group for domain 0 exists before any channel or write arrives.
        ChannelGroup[0] = new DefaultChannelGroup(Executor);

        MessageProcessor = new ActionHandler<SimulatedMessage>("Message Processor", async sample =>
        {
            try
            {
                // A null sample is dropped before recording or publishing; the finally block still
                // runs.
                if (sample.Sample is null)
                    return;

                // Only subscription messages are recorded here; publications are recorded in
                // WriteAsync instead.
                if (sample.PubSub.HasFlag(PubSubType.Subscription))
                {
                    if (RecordingUnitDicts.TryGetValue(sample.Sample.GetType(), out var unit) && unit is not null)
                    {
                        try
                        {
                            // A failing recorder is logged and does not stop the message from
                            // reaching the stream.
                            await unit.WriteAsync(sample.Sample).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceError($"[SimulationEngine] 샘플 기록 실패: {ex}");
                        }
                    }
                }

                // The release in finally runs only after every synchronous subscriber has returned
                // from OnNext, so the sample stays referenced during observation.
                _syncMessages.OnNext(sample);
            }
            finally
            {
                (sample.Sample as IReferenceCounted)?.Release();
            }
        });
    }

    #region Controls
    /// <summary>
    /// Held while flipping IsRunning and iterating units, and also by RegisterUnit when it checks
    /// IsRunning.
    /// </summary>
    private readonly object _runSync = new();

    /// <summary>파라미터 계산을 허용 상태로 전환</summary>
    public virtual void SimulationStart()
    {
        lock (_runSync)
        {
            IsRunning = true;

            // Every unit registered so far receives the start call while the lock is held.
            foreach (var (_, unit) in SimulationUnitDicts)
                unit.SimulationStart();
        }
    }

    /// <summary>파라미터 계산을 중지 상태로 전환</summary>
    public virtual void SimulationStop()
    {
        lock (_runSync)
        {
            IsRunning = false;

            foreach (var (_, unit) in SimulationUnitDicts)
                unit.SimulationStop();
        }
    }
    #endregion ~Controls

    public bool IsRunning { get; private set; } = false;

    #region Public messages
    /// <summary>
    /// Hot subject; late subscribers miss earlier messages, and disposal completes and then
    /// disposes it.
    /// </summary>
    private readonly Subject<ISimulatedMessage> _messages = new();

    /// <summary>전체 메시지 스트림 - 구독 이후의 메시지만 전달됩니다</summary>
    public IObservable<ISimulatedMessage> Messages => _messages.AsObservable();
    /// <summary>
    /// Not de-duplicated: two units with the same output type list it twice.
    /// </summary>
    public ImmutableList<Type> PubTypes => SimulationUnitDicts
        .Select(unit => unit.Key.OutputType)
        .Where(type => type is not null)
        .ToImmutableList();
    public ImmutableList<Type> SubTypes => SimulationUnitDicts
        .Select(unit => unit.Key.InputType)
        .Where(type => type is not null)
        .ToImmutableList();
    /// <summary>
    /// Pubs and Subs filter by flag, so a message flagged as both appears in both streams.
    /// </summary>
    public IObservable<ISimulatedMessage> Pubs => Messages.Where(v => v.PubSub.HasFlag(PubSubType.Publication));
    public IObservable<ISimulatedMessage> Subs => Messages.Where(v => v.PubSub.HasFlag(PubSubType.Subscription));

    public ImmutableList<ISimulationUnit> SimulationUnits => SimulationUnitDicts.Values.ToImmutableList();
    public ImmutableList<IRecordingUnit> RecordingUnits => _recordingUnitDicts.Values.ToImmutableList();

    /// <summary>등록된 트랜스포트</summary>
    public ImmutableList<ITransport> Transports => _transportChannels.Keys.Select(key => key.Transport).Distinct().ToImmutableList();
    #endregion

    /// <summary>
    /// Domain 0 and units without targets always pass. Example: a unit targeting only (TCP, 2)
    /// accepts Read(TCP, x, 2) but rejects Read(UDP, x, 2).
    /// </summary>
    protected virtual bool IsValidDomain(int domain, ISimulationUnit simulationUnit, ChannelType channelType)
    {
        var targetDomains = simulationUnit.TargetDomains;
        var matched = targetDomains.Exists(v => v.Channel == channelType && v.Domain == domain);

        // 도메인 0 또는 대상 도메인이 없는 유닛은 항상 허용하고,
        // 그 외에는 채널과 도메인이 대상 도메인과 일치해야 합니다
        return domain == 0 || targetDomains.IsEmpty || matched;
    }

    public virtual void Read(ChannelType channel, object sample = null, int domain = 0)
    {
        // Reads after disposal are silently ignored, and a null sample never reaches monitoring.
        if (sample is null || IsDisposed) return;
        var timestamp = DateTimeOffset.Now;

        // 도메인별 입력 유닛으로 직접 해결 - 전체 유닛을 순회하지 않음
        if (!InputUnits.TryGetValue(sample.GetType(), out var unitsByDomain)) return;
        // A single dictionary lookup per type and domain; with no unit in that slot the sample is
        // dropped with no monitoring entry.
        if (!unitsByDomain.TryGetValue(domain, out var simulationUnit)) return;
        if (!IsValidDomain(domain, simulationUnit, channel)) return;

        // Monitoring sees the subscription even if the unit's queue is already gone.
        monitoringUnit?.Update(PubSubType.Subscription, timestamp, channel, domain, sample);

        // 전송 데이터 복사 없이 레퍼런스 카운팅으로 소유권을 넘김
        if (SimulatedMessageQueue.TryGetValue(simulationUnit, out var queue))
        {
            (sample as IReferenceCounted)?.Retain();
            // Retain before posting gives the queue its own reference, which the processor or the
            // drop handler later releases.
            var simulatedMessage = new SimulatedMessage(sample, domain, timestamp, simulationUnit, channel, PubSubType.Subscription);

            // 셧다운 경쟁으로 큐가 닫혔으면 배출에 기대지 않고 여기서 해제
            if (!queue.Post(simulatedMessage))
                (simulatedMessage.Sample as IReferenceCounted)?.Release();
        }
    }

    /// <summary>발행 - 연결 도메인 우선, 없으면 채널 그룹으로 브로드캐스트</summary>
    public virtual async Task WriteAsync(ChannelType channel, object sample, int domain, ISimulationUnit simulationUnit = null)
    {
        if (sample is null) return;

        // Only TCP writes try the connected-domain channel; other channel types always use groups.
        if (channel == ChannelType.TCP && UseConnectedDomain)
        {
            if (ConnectedDomain.TryGetValue(domain, out var connectedChannel))
            {
                // 쓰기 전에 참조를 늘리고, 쓰기가 실패하면 여기서 해제
                (sample as IReferenceCounted)?.Retain();
                try
                {
                    // A successful write leaves the retained reference with the channel.
                    await connectedChannel.WriteAndFlushAsync(sample).ConfigureAwait(false);
                }
                catch (ClosedChannelException)
                {
                    // 닫힌 경우 소유권이 전이되지 않으므로 여기서 해제
                    (sample as IReferenceCounted)?.Release();
                    // Removes the mapping only if it still points at this channel, so a newer
                    // connection for the domain is kept.
                    ConnectedDomain.TryRemove(new(domain, connectedChannel));
                }
                catch
                {
                    (sample as IReferenceCounted)?.Release();
                    // Other failures propagate after release; monitoring and recording for this
                    // write are then skipped.
                    throw;
                }
            }
            else
            {
                // 도메인 전용 그룹이 없으면 도메인 0으로 폴백, 도메인 0이면 모든 그룹으로 브로드캐스트
                if (domain != 0 && ChannelGroup.TryGetValue(domain, out var group))
                    await WriteGroupAsync(group, sample, new ChannelMatcher(channel)).ConfigureAwait(false);
                else if (domain != 0 && ChannelGroup.TryGetValue(0, out var fallbackGroup))
                    await WriteGroupAsync(fallbackGroup, sample, new ChannelMatcher(channel)).ConfigureAwait(false);
                else
                    foreach (var (_, domainGroup) in ChannelGroup)
                        await WriteGroupAsync(domainGroup, sample, new ChannelMatcher(channel)).ConfigureAwait(false);
            }
        }
        else
        {
            // Example: domain 5 with no group writes to the domain 0 group, and domain 0 writes to
            // every group, filtered by channel type.
            if (domain != 0 && ChannelGroup.TryGetValue(domain, out var group))
                await WriteGroupAsync(group, sample, new ChannelMatcher(channel)).ConfigureAwait(false);
            else if (domain != 0 && ChannelGroup.TryGetValue(0, out var fallbackGroup))
                await WriteGroupAsync(fallbackGroup, sample, new ChannelMatcher(channel)).ConfigureAwait(false);
            else
                foreach (var (_, domainGroup) in ChannelGroup)
                    await WriteGroupAsync(domainGroup, sample, new ChannelMatcher(channel)).ConfigureAwait(false);
        }

        // 전송 후 발행으로 모니터링에 집계
        monitoringUnit?.Update(PubSubType.Publication, DateTimeOffset.Now, channel, domain, sample);

        // 발행 내용은 수신 처리와 대칭으로 기록 유닛에도 기록 - 유닛별 순서 큐는 거치지 않음
        if (RecordingUnitDicts.TryGetValue(sample.GetType(), out var recordingUnit) && recordingUnit is not null)
            await recordingUnit.WriteAsync(sample).ConfigureAwait(false);
    }

    /// <summary>채널 그룹 브로드캐스트 - 이미 닫힌 채널(예: 끊어진 트랜스포트)은 그룹에서 제거해 이후 시도를 방지</summary>
    /// <remarks>실패가 모두 닫힌 채널이면 예외를 삼키고, 그 외의 실패가 있으면 다시 던진다</remarks>
    private static async Task WriteGroupAsync(IChannelGroup group, object sample, ChannelMatcher matcher)
    {
        // Broadcasts to the channels the matcher selects; a partial failure surfaces as one
        // ChannelGroupException listing each failed channel.
        try
        {
            await group.WriteAndFlushAsync(sample, matcher).ConfigureAwait(false);
        }
        catch (ChannelGroupException failures)
        {
            var survived = true;
            foreach (var (channel, failure) in failures)
            {
                // Closed channels are pruned so later broadcasts skip them; only other failure
                // kinds are rethrown.
                if (failure is ClosedChannelException)
                    group.Remove(channel);
                else
                    survived = false;
            }

            // Rethrows the original group exception, including any closed-channel entries already
            // removed.
            if (!survived)
                throw;
        }
    }

    #region UpdateAsync
    public virtual async Task HandleAsync(ChannelType channel, object sample = null, int domain = 0, ISimulationUnit simulationUnit = null)
    {
        // Goes straight to the unit, bypassing queues, channels, monitoring and recording.
        if (simulationUnit is null) return;
        await simulationUnit.HandleAsync(sample, domain).ConfigureAwait(false);
    }

    /// <summary>유닛의 출력을 유닛별 순서 큐에 발행으로 넣음</summary>
    public virtual Task UpdateAsync(ChannelType channel, object sample, int domain, ISimulationUnit simulationUnit = null)
    {
        // 출력 유닛 간 전이는 유닛별 큐에서 순서를 보장함
        if (simulationUnit is not null && SimulatedMessageQueue.TryGetValue(simulationUnit, out var queue))
        {
            // 셧다운 경쟁으로 큐가 닫혔으면 배출에 기대지 않고 여기서 해제
            (sample as IReferenceCounted)?.Retain();
            // Returns a completed task at once; the publication is handled later by
            // MessageProcessor in the unit's queue order.
            if (!queue.Post(new SimulatedMessage(sample, domain, DateTimeOffset.Now, simulationUnit, channel, PubSubType.Publication)))
                (sample as IReferenceCounted)?.Release();
        }

        return Task.CompletedTask;
    }
    #endregion

    #region Transport Read/Write

    /// <summary>트랜스포트의 채널 형식으로 sample 수신 처리</summary>
    public virtual void Read(ITransport transport, object sample = null, int domain = 0)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // The channel type comes from ResolveChannelType, so samples follow the transport's
        // registered type for that domain.
        Read(ResolveChannelType(transport, domain), sample, domain);
    }

    /// <summary>트랜스포트로 갱신</summary>
    public virtual Task HandleAsync(ITransport transport, object sample = null, int domain = 0, ISimulationUnit simulationUnit = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Unit-directed handling uses the same per-domain channel type resolution as Read.
        return HandleAsync(ResolveChannelType(transport, domain), sample, domain, simulationUnit);
    }

    /// <summary>도메인별로 등록된 transport 채널로 sample 전송</summary>
    public virtual Task WriteAsync(ITransport transport, object sample, int domain, ISimulationUnit simulationUnit = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Routing after resolution is identical to the ChannelType overload, including TCP
        // connected-domain handling.
        return WriteAsync(ResolveChannelType(transport, domain), sample, domain, simulationUnit);
    }

    /// <summary>도메인별로 등록된 transport 채널로 출력</summary>
    public virtual Task UpdateAsync(ITransport transport, object sample, int domain, ISimulationUnit simulationUnit = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Only the channel type is resolved; the sample is still queued on the unit's ordered
        // queue.
        return UpdateAsync(ResolveChannelType(transport, domain), sample, domain, simulationUnit);
    }
    #endregion

    /// <summary>
    /// Units are stopped before the composite disposes them, and the message stream is completed
    /// only after all channels are detached.
    /// </summary>
    protected override void DisposeManagedResources()
    {
        SimulationStop();
        // Disposes units, queues, recorders and, if created here, the executor, whose shutdown is
        // started without being awaited.
        _disposables.Dispose();

        // 소유권을 넘겨받은 모니터링 유닛만 해제한다
        if (_ownsMonitoringUnit)
            monitoringUnit?.Dispose();

        // Cleared even when not owned, so the engine holds no reference to a caller-owned
        // monitoring unit.
        monitoringUnit = null;

        // 등록된 트랜스포트 채널을 분리하고, 엔진이 소유한 채널은 등록 해제한다
        lock (_transportSync)
        {
            // Each entry is detached with its own domain, so owned adapters are deregistered and
            // unowned channels only removed.
            foreach (var ((_, domain), entry) in _transportChannels)
                DetachTransportChannel(entry, domain);

            _transportChannels.Clear();
        }

        ChannelGroup.Clear();
        ConnectedDomain.Clear();
        // Completes through the synchronized wrapper so completion cannot interleave with an
        // in-flight OnNext.
        _syncMessages.OnCompleted();
        _messages.Dispose();
    }

    /// <summary>
    /// Deregistration failures are only logged, so teardown continues even if a channel fails to
    /// deregister.
    /// </summary>
    private static void ObserveDeregisterFailure(Task task) => task.ContinueWith(
        t => System.Diagnostics.Trace.TraceError($"[SimulationEngine] 채널 등록 해제 실패: {t.Exception?.GetBaseException()}"),
        default,
        TaskContinuationOptions.OnlyOnFaulted,
        TaskScheduler.Default);

    #region ISimulationEngineInternal
    /// <summary>
    /// Overwrites any previous channel for the domain; updates after disposal are ignored.
    /// </summary>
    void ISimulationEngineInternal.UpdateConnectedDomain(int domain, IChannel channel)
    {
        if (IsDisposed) return;
        ConnectedDomain[domain] = channel;
    }

    void ISimulationEngineInternal.RemoveConnectedDomain(IChannel channel) => RemoveConnectedDomainInternal(channel);

    /// <summary>
    /// A channel mapped to several domains, e.g. 1 and 4, is removed from all of them in one pass.
    /// </summary>
    private void RemoveConnectedDomainInternal(IChannel channel)
    {
        // 연결된 모든 도메인에서 제거
        foreach (var domainChannel in ConnectedDomain)
            if (Equals(channel, domainChannel.Value))
                ConnectedDomain.TryRemove(domainChannel);
    }

    bool ISimulationEngineInternal.IsDisposed => IsDisposed;
    #endregion

    /// <summary>
    /// A channel matches when its type is not None and every flag of its type is set in the
    /// requested type.
    /// </summary>
    private sealed class ChannelMatcher(ChannelType channelType) : IChannelMatcher
    {
        public bool Matches(IChannel channel) => channel.ChannelType != ChannelType.None && channelType.HasFlag(channel.ChannelType);
    }
}
