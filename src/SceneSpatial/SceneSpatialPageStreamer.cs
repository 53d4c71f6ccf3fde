/*
 * Streams the pages of a spatially partitioned world in and out around an observer, keyed by
 * integer page coordinates taken from a validated manifest. The caller reports the observer
 * position and calls Tick. Each tick collects finished loads, unloads or cancels pages that
 * drifted out of range, queues new in-range pages, and starts loads nearest first up to a
 * concurrency limit. Per-page state lives in a PageEntry tracked in one dictionary, and a loaded
 * page owns the loader's lease and the runtime built from it until release. Failed loads are
 * retried after a delay up to a set attempt count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// The [Min] attributes only constrain Inspector input, so Validate repeats the checks at
    /// runtime and also requires UnloadRadiusInPages to be at least LoadRadiusInPages.
    /// </summary>
    [Serializable]
    public sealed class SceneSpatialPageStreamerSettings
    {
        /// <summary>
        /// Pages whose Chebyshev page distance from the observer is at most this are queued for
        /// loading; 0 means only the observer's own page.
        /// </summary>
        [Min(0)]
        public int LoadRadiusInPages = 1;

        /// <summary>
        /// A loaded page stays until its distance exceeds this, leaving a band between the two
        /// radii where pages neither load nor unload; with the defaults 1 and 2, a loaded page two
        /// pages away stays resident.
        /// </summary>
        [Min(0)]
        public int UnloadRadiusInPages = 2;

        /// <summary>
        /// Upper bound on loader tasks in flight at the same time.
        /// </summary>
        [Min(1)]
        public int MaxConcurrentLoads = 2;

        /// <summary>
        /// Added to the failure time to get the earliest moment a failed page may be attempted
        /// again.
        /// </summary>
        [Min(0)]
        public float RetryDelaySeconds = 2f;

        /// <summary>
        /// Total attempts per page, the first included; a failed page keeps this count only while
        /// it stays tracked.
        /// </summary>
        [Min(1)]
        public int MaxLoadAttempts = 3;

        /// <summary>
        /// Throws ArgumentOutOfRangeException at the first setting that breaks a rule; the NaN test
        /// matters because a NaN delay would pass a plain "&lt; 0" check.
        /// </summary>
        internal void Validate()
        {
            if (LoadRadiusInPages < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(LoadRadiusInPages));
            }

            if (UnloadRadiusInPages < LoadRadiusInPages)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(UnloadRadiusInPages),
                    "Unload radius must be greater than or equal to load radius.");
            }

            if (MaxConcurrentLoads <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxConcurrentLoads));
            }

            if (RetryDelaySeconds < 0f || float.IsNaN(RetryDelaySeconds) || float.IsInfinity(RetryDelaySeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(RetryDelaySeconds));
            }

            if (MaxLoadAttempts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxLoadAttempts));
            }
        }

        /// <summary>
        /// Field-by-field copy, so the streamer holds its own instance and later edits to the
        /// caller's object cannot change a running streamer.
        /// </summary>
        internal SceneSpatialPageStreamerSettings Copy()
        {
            return new SceneSpatialPageStreamerSettings
            {
                LoadRadiusInPages = LoadRadiusInPages,
                UnloadRadiusInPages = UnloadRadiusInPages,
                MaxConcurrentLoads = MaxConcurrentLoads,
                RetryDelaySeconds = RetryDelaySeconds,
                MaxLoadAttempts = MaxLoadAttempts
            };
        }
    }

    /// <summary>
    /// Handle for a page that finished loading and passed validation: its descriptor, the asset
    /// taken from the loader's lease, and the runtime built from that asset.
    /// </summary>
    public sealed class SceneSpatialLoadedPage
    {
        /// <summary>
        /// Private, so the lease is ended only through Release.
        /// </summary>
        private readonly ISceneSpatialPageLease _lease;

        internal SceneSpatialLoadedPage(
            SceneSpatialPageDescriptor descriptor,
            ISceneSpatialPageLease lease,
            SceneSpatialPageRuntime runtime)
        {
            Descriptor = descriptor;
            _lease = lease;
            // Read once here, so Asset keeps returning this object even after the page is
            // released.
            Asset = lease.Asset;
            Runtime = runtime;
        }

        public Vector2Int PageCoord => Descriptor.PageCoord;
        public SceneSpatialPageDescriptor Descriptor { get; }
        public SceneSpatialPageAsset Asset { get; }
        public SceneSpatialPageRuntime Runtime { get; }

        /// <summary>
        /// Tears down the runtime before disposing the lease it was built from; if Runtime.Unload
        /// throws, the lease is not disposed and the exception reaches the caller, which in the
        /// streamer is UnloadPage's logging catch.
        /// </summary>
        internal void Release()
        {
            Runtime.Unload();
            _lease.Dispose();
        }
    }

    public sealed class SceneSpatialPageStreamer : IDisposable
    {
        /// <summary>
        /// Mutable record for one tracked page. Status moves Queued to Loading to Loaded or Failed,
        /// Failed returns to Queued for a retry, and Unloaded marks an entry that is about to be
        /// removed.
        /// </summary>
        private sealed class PageEntry
        {
            public SceneSpatialPageDescriptor Descriptor;
            public SceneSpatialPageStatus Status;
            /// <summary>
            /// Counted before the loader is called, so a loader that throws synchronously still
            /// uses up an attempt.
            /// </summary>
            public int AttemptCount;
            /// <summary>
            /// Earliest tick time at which a Failed entry may be requeued; new entries get the
            /// current time.
            /// </summary>
            public float RetryAt;
            public string LastError;
            /// <summary>
            /// Non-null only while Loading; each attempt creates its own source.
            /// </summary>
            public CancellationTokenSource Cancellation;
            /// <summary>
            /// Cleared when harvested or cancelled, so a completed task is never harvested twice.
            /// </summary>
            public Task<ISceneSpatialPageLease> LoadTask;
            /// <summary>
            /// Held only while Status is Loaded.
            /// </summary>
            public SceneSpatialLoadedPage LoadedPage;
        }

        /// <summary>
        /// Orders queued entries so the nearest pages load first: by distance from the observer,
        /// then by smaller EstimatedBytes, then by x, then by y, which makes the order total and
        /// repeatable. With the observer at (0,0) and equal sizes, (0,1) sorts before (1,0) because
        /// its x is smaller, and both sort before (2,0).
        /// </summary>
        private sealed class LoadCandidateComparer : IComparer<PageEntry>
        {
            private readonly SceneSpatialPageStreamer _owner;

            public LoadCandidateComparer(SceneSpatialPageStreamer owner)
            {
                _owner = owner;
            }

            public int Compare(PageEntry left, PageEntry right)
            {
                // Distances use the observer page at sort time, so an order holds only within one
                // sort.
                int leftDistance = _owner.DistanceFromObserver(left.Descriptor.PageCoord);
                int rightDistance = _owner.DistanceFromObserver(right.Descriptor.PageCoord);
                int result = leftDistance.CompareTo(rightDistance);
                if (result != 0)
                {
                    return result;
                }

                result = left.Descriptor.EstimatedBytes.CompareTo(right.Descriptor.EstimatedBytes);
                if (result != 0)
                {
                    return result;
                }

                result = left.Descriptor.PageCoord.x.CompareTo(right.Descriptor.PageCoord.x);
                return result != 0
                    ? result
                    : left.Descriptor.PageCoord.y.CompareTo(right.Descriptor.PageCoord.y);
            }
        }

        private readonly SceneSpatialWorldManifest _manifest;
        private readonly ISceneSpatialPageLoader _loader;
        private readonly SceneSpatialPageStreamerSettings _settings;
        /// <summary>
        /// Built once from the manifest; it lists every page that can ever be queued.
        /// </summary>
        private readonly Dictionary<Vector2Int, SceneSpatialPageDescriptor> _descriptors;
        /// <summary>
        /// Only pages near the observer are tracked; an absent coordinate is reported as Unloaded.
        /// </summary>
        private readonly Dictionary<Vector2Int, PageEntry> _activePages = new Dictionary<Vector2Int, PageEntry>();
        /// <summary>
        /// Loaded pages in the order they finished loading.
        /// </summary>
        private readonly List<SceneSpatialLoadedPage> _loadedPages = new List<SceneSpatialLoadedPage>();
        /// <summary>
        /// A live wrapper, so callers see additions and removals without reading the property
        /// again.
        /// </summary>
        private readonly ReadOnlyCollection<SceneSpatialLoadedPage> _loadedPagesView;
        /// <summary>
        /// Per-pass snapshot, so entries can change, removals can be planned and events can be
        /// raised without enumerating the dictionary; it is reused so ticks do not allocate a new
        /// list.
        /// </summary>
        private readonly List<PageEntry> _entryBuffer = new List<PageEntry>();
        /// <summary>
        /// Coordinates collected during a pass and removed from _activePages after it.
        /// </summary>
        private readonly List<Vector2Int> _removeBuffer = new List<Vector2Int>();
        /// <summary>
        /// Reused list of Queued entries that is sorted before loads start.
        /// </summary>
        private readonly List<PageEntry> _loadCandidates = new List<PageEntry>();
        private readonly LoadCandidateComparer _candidateComparer;
        private Vector2Int _observerPage;
        /// <summary>
        /// Tick does nothing until UpdateObserver has set a page at least once.
        /// </summary>
        private bool _hasObserver;
        private bool _disposed;
        /// <summary>
        /// Set for the whole of Tick, so an event handler that calls Tick again gets an exception
        /// instead of nested passes.
        /// </summary>
        private bool _isTicking;
        /// <summary>
        /// Raised only when StartLoad obtains a task, and lowered when that task is harvested or
        /// cancelled.
        /// </summary>
        private int _loadingCount;

        /// <summary>
        /// Validates the manifest before building the lookup, so duplicate coordinates fail with a
        /// message naming the page rather than inside Dictionary.Add. A null settings argument uses
        /// the defaults.
        /// </summary>
        public SceneSpatialPageStreamer(
            SceneSpatialWorldManifest manifest,
            ISceneSpatialPageLoader loader,
            SceneSpatialPageStreamerSettings settings = null)
        {
            _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            _loader = loader ?? throw new ArgumentNullException(nameof(loader));
            ValidateManifest(manifest);

            SceneSpatialPageStreamerSettings configuredSettings = settings ?? new SceneSpatialPageStreamerSettings();
            configuredSettings.Validate();
            _settings = configuredSettings.Copy();
            _candidateComparer = new LoadCandidateComparer(this);
            _loadedPagesView = _loadedPages.AsReadOnly();

            _descriptors = new Dictionary<Vector2Int, SceneSpatialPageDescriptor>(manifest.Pages.Length);
            for (int i = 0; i < manifest.Pages.Length; i++)
            {
                _descriptors.Add(manifest.Pages[i].PageCoord, manifest.Pages[i]);
            }
        }

        /// <summary>
        /// Raised after the page has been added to LoadedPages.
        /// </summary>
        public event Action<SceneSpatialLoadedPage> PageLoaded;
        /// <summary>
        /// Raised before the page's runtime and lease are released, so handlers run while that data
        /// is still held.
        /// </summary>
        public event Action<Vector2Int> PageUnloaded;
        /// <summary>
        /// Raised on every failed attempt, retries included, with the stored error message.
        /// </summary>
        public event Action<Vector2Int, string> PageLoadFailed;

        public IReadOnlyList<SceneSpatialLoadedPage> LoadedPages => _loadedPagesView;
        public int LoadedPageCount => _loadedPages.Count;
        public int LoadingPageCount => _loadingCount;
        public bool HasObserver => _hasObserver;
        public Vector2Int ObserverPage => _observerPage;
        public bool IsDisposed => _disposed;

        /// <summary>
        /// True only when an observer is set and every manifest page within the load radius is
        /// Loaded. It is false when no manifest page falls inside the radius, such as with an
        /// observer over an empty area. It scans all descriptors, so its cost grows with the
        /// manifest rather than with the radius.
        /// </summary>
        public bool IsLoadRadiusReady
        {
            get
            {
                if (_disposed || !_hasObserver)
                {
                    return false;
                }

                bool foundAny = false;
                foreach (System.Collections.Generic.KeyValuePair<Vector2Int, SceneSpatialPageDescriptor> item in _descriptors)
                {
                    if (DistanceFromObserver(item.Key) > _settings.LoadRadiusInPages)
                    {
                        continue;
                    }

                    foundAny = true;
                    PageEntry entry;
                    if (!_activePages.TryGetValue(item.Key, out entry) ||
                        entry.Status != SceneSpatialPageStatus.Loaded)
                    {
                        return false;
                    }
                }

                return foundAny;
            }
        }

        /// <summary>
        /// Only records the observer's page; nothing is queued or loaded until the next Tick. A
        /// position that is not finite throws instead of being converted.
        /// </summary>
        public void UpdateObserver(Vector3 worldPosition)
        {
            ThrowIfDisposed();
            if (!IsFinite(worldPosition))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(worldPosition),
                    "Observer position must be finite.");
            }

            _observerPage = SceneSpatialGridMath.WorldToPage(
                worldPosition,
                _manifest.OriginXZ,
                _manifest.ChunkSize,
                _manifest.ChunksPerPage);
            _hasObserver = true;
        }

        /// <summary>
        /// Updates the observer and runs one tick, with both sets of argument checks.
        /// </summary>
        public void Tick(Vector3 worldPosition, float realtimeSeconds)
        {
            UpdateObserver(worldPosition);
            Tick(realtimeSeconds);
        }

        /// <summary>
        /// Passes run in a fixed order. Harvesting frees load slots and turns finished loads into
        /// pages. Reconciling drops what is now out of range and requeues retries that are due.
        /// Queuing adds new in-range pages, and starting fills the free slots. realtimeSeconds is
        /// the clock for retry delays and must be finite.
        /// </summary>
        public void Tick(float realtimeSeconds)
        {
            ThrowIfDisposed();
            if (_isTicking)
            {
                throw new InvalidOperationException(
                    "SceneSpatialPageStreamer.Tick cannot be re-entered.");
            }

            if (float.IsNaN(realtimeSeconds) || float.IsInfinity(realtimeSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(realtimeSeconds));
            }

            // Without an observer there is no centre to measure distances from.
            if (!_hasObserver)
            {
                return;
            }

            _isTicking = true;
            try
            {
                HarvestCompletedLoads(realtimeSeconds);
                // Event handlers raised during a pass may dispose the streamer, so each later pass
                // is skipped once that happens.
                if (_disposed)
                {
                    return;
                }

                ReconcileActivePages(realtimeSeconds);
                if (_disposed)
                {
                    return;
                }

                QueuePagesInsideLoadRadius(realtimeSeconds);
                if (_disposed)
                {
                    return;
                }

                StartQueuedLoads(realtimeSeconds);
            }
            finally
            {
                // Reset even when a pass throws, so the streamer can be ticked again afterwards.
                _isTicking = false;
            }
        }

        /// <summary>
        /// Untracked coordinates, including ones outside the manifest, report Unloaded.
        /// </summary>
        public SceneSpatialPageStatus GetStatus(Vector2Int pageCoord)
        {
            PageEntry entry;
            return _activePages.TryGetValue(pageCoord, out entry)
                ? entry.Status
                : SceneSpatialPageStatus.Unloaded;
        }

        public bool TryGetLoadedPage(Vector2Int pageCoord, out SceneSpatialLoadedPage page)
        {
            PageEntry entry;
            if (_activePages.TryGetValue(pageCoord, out entry) &&
                entry.Status == SceneSpatialPageStatus.Loaded)
            {
                page = entry.LoadedPage;
                return true;
            }

            page = null;
            return false;
        }

        /// <summary>
        /// True for a page that has used all its attempts and stays Failed. Such an entry is
        /// dropped once the observer moves beyond the load radius, and a later return starts it
        /// again with a fresh count.
        /// </summary>
        public bool IsRetryExhausted(Vector2Int pageCoord)
        {
            PageEntry entry;
            return _activePages.TryGetValue(pageCoord, out entry) &&
                   entry.Status == SceneSpatialPageStatus.Failed &&
                   entry.AttemptCount >= _settings.MaxLoadAttempts;
        }

        /// <summary>
        /// Safe to call again; _disposed is set first so handlers raised while pages unload see the
        /// streamer as disposed. Loaded pages are unloaded and PageUnloaded is raised for each.
        /// In-flight loads are cancelled and their leases released when they arrive, and queued or
        /// failed entries are just dropped.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _entryBuffer.Clear();
            _entryBuffer.AddRange(_activePages.Values);

            for (int i = 0; i < _entryBuffer.Count; i++)
            {
                PageEntry entry = _entryBuffer[i];
                if (entry.Status == SceneSpatialPageStatus.Loaded)
                {
                    UnloadPage(entry);
                    continue;
                }

                if (entry.Status == SceneSpatialPageStatus.Loading)
                {
                    CancelAndReleaseLateLoad(entry);
                }
            }

            _activePages.Clear();
            _loadedPages.Clear();
            _entryBuffer.Clear();
            _loadingCount = 0;
        }

        /// <summary>
        /// Turns each Loading entry whose task has completed into either a loaded page or a
        /// failure. The task is detached, its cancellation source disposed and the in-flight count
        /// lowered before the result is read, so the slot is freed whatever the outcome.
        /// </summary>
        private void HarvestCompletedLoads(float realtimeSeconds)
        {
            _removeBuffer.Clear();
            _entryBuffer.Clear();
            _entryBuffer.AddRange(_activePages.Values);

            for (int i = 0; i < _entryBuffer.Count; i++)
            {
                PageEntry entry = _entryBuffer[i];
                if (entry.Status != SceneSpatialPageStatus.Loading ||
                    entry.LoadTask == null ||
                    !entry.LoadTask.IsCompleted)
                {
                    continue;
                }

                Task<ISceneSpatialPageLease> completedTask = entry.LoadTask;
                entry.LoadTask = null;
                DisposeCancellation(entry);
                _loadingCount--;

                ISceneSpatialPageLease lease = null;
                try
                {
                    // GetResult rethrows the task's own exception rather than an
                    // AggregateException, so a cancelled task reaches the
                    // OperationCanceledException branch and a faulted one the general branch.
                    lease = completedTask.GetAwaiter().GetResult();
                    // An empty or mismatched lease is turned into an exception, so the shared
                    // catch disposes it and records a failure.
                    if (lease == null || lease.Asset == null)
                    {
                        throw new InvalidOperationException("Page loader returned an empty lease.");
                    }

                    if (lease.Asset.Data == null || lease.Asset.Data.PageCoord != entry.Descriptor.PageCoord)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                "Loaded page coordinate does not match requested page {0}.",
                                entry.Descriptor.PageCoord));
                    }

                    // UpdateObserver can run between ticks and harvesting comes before
                    // reconciling, so the page may already be out of range. It is then released
                    // and dropped without counting as a failure. The load radius applies because
                    // the page never became Loaded.
                    if (DistanceFromObserver(entry.Descriptor.PageCoord) > _settings.LoadRadiusInPages)
                    {
                        lease.Dispose();
                        lease = null;
                        entry.Status = SceneSpatialPageStatus.Unloaded;
                        _removeBuffer.Add(entry.Descriptor.PageCoord);
                        continue;
                    }

                    SceneSpatialPageRuntime runtime = new SceneSpatialPageRuntime();
                    string error;
                    // A false result from the runtime's check against the manifest becomes a
                    // failure, and the lease is disposed in the catch.
                    if (!runtime.Load(lease.Asset, _manifest, out error))
                    {
                        throw new InvalidOperationException("Page validation failed: " + error);
                    }

                    SceneSpatialLoadedPage page = new SceneSpatialLoadedPage(
                        entry.Descriptor,
                        lease,
                        runtime);
                    // The page now owns the lease, so clearing the local keeps the catch blocks
                    // from disposing it.
                    lease = null;
                    entry.LoadedPage = page;
                    entry.Status = SceneSpatialPageStatus.Loaded;
                    entry.LastError = null;
                    _loadedPages.Add(page);
                    InvokeSafely(PageLoaded, page);
                }
                catch (OperationCanceledException cancelled)
                {
                    // A cancellation reported by the loader is handled like any other failure and
                    // is retried while attempts remain.
                    if (lease != null)
                    {
                        lease.Dispose();
                    }

                    RegisterFailure(entry, cancelled.Message, realtimeSeconds);
                }
                catch (Exception exception)
                {
                    if (lease != null)
                    {
                        lease.Dispose();
                    }

                    RegisterFailure(entry, exception.Message, realtimeSeconds);
                }
            }

            // Removals are applied only after the whole snapshot has been processed.
            for (int i = 0; i < _removeBuffer.Count; i++)
            {
                _activePages.Remove(_removeBuffer[i]);
            }
        }

        /// <summary>
        /// Applies the observer's current position to tracked entries. Loaded pages are measured
        /// against the unload radius and all other entries against the load radius. With radii 1
        /// and 2, a loaded page at distance 2 stays, but a queued one at distance 2 is dropped.
        /// </summary>
        private void ReconcileActivePages(float realtimeSeconds)
        {
            _removeBuffer.Clear();
            _entryBuffer.Clear();
            _entryBuffer.AddRange(_activePages.Values);

            for (int i = 0; i < _entryBuffer.Count; i++)
            {
                PageEntry entry = _entryBuffer[i];
                int distance = DistanceFromObserver(entry.Descriptor.PageCoord);

                if (entry.Status == SceneSpatialPageStatus.Loaded)
                {
                    if (distance > _settings.UnloadRadiusInPages)
                    {
                        Vector2Int coord = entry.Descriptor.PageCoord;
                        UnloadPage(entry);
                        _removeBuffer.Add(coord);
                    }

                    continue;
                }

                // Queued, Failed and Loading entries outside the load radius are forgotten along
                // with their attempt counts; a Loading one also has its task cancelled and its
                // late lease released.
                if (distance > _settings.LoadRadiusInPages)
                {
                    if (entry.Status == SceneSpatialPageStatus.Loading)
                    {
                        CancelAndReleaseLateLoad(entry);
                    }

                    _removeBuffer.Add(entry.Descriptor.PageCoord);
                    continue;
                }

                // With a 2-second delay, a failure at t=10 sets RetryAt to 12, and the first tick
                // at 12 or later requeues the page if attempts remain.
                if (entry.Status == SceneSpatialPageStatus.Failed &&
                    entry.AttemptCount < _settings.MaxLoadAttempts &&
                    realtimeSeconds >= entry.RetryAt)
                {
                    entry.Status = SceneSpatialPageStatus.Queued;
                }
            }

            for (int i = 0; i < _removeBuffer.Count; i++)
            {
                _activePages.Remove(_removeBuffer[i]);
            }
        }

        /// <summary>
        /// Scans the (2r+1) by (2r+1) square of page coordinates centred on the observer, so r=1
        /// visits 9 coordinates. It adds a Queued entry for each coordinate that is in the manifest
        /// and not yet tracked. Insertion order does not matter because StartQueuedLoads sorts.
        /// </summary>
        private void QueuePagesInsideLoadRadius(float realtimeSeconds)
        {
            int radius = _settings.LoadRadiusInPages;
            for (int offsetY = -radius; offsetY <= radius; offsetY++)
            {
                for (int offsetX = -radius; offsetX <= radius; offsetX++)
                {
                    Vector2Int coord;
                    SceneSpatialPageDescriptor descriptor;
                    // Coordinates that would leave the int range are skipped.
                    if (!TryOffset(_observerPage, offsetY, offsetX, out coord) ||
                        !_descriptors.TryGetValue(coord, out descriptor) ||
                        _activePages.ContainsKey(coord))
                    {
                        continue;
                    }

                    _activePages.Add(coord, new PageEntry
                    {
                        Descriptor = descriptor,
                        Status = SceneSpatialPageStatus.Queued,
                        RetryAt = realtimeSeconds
                    });
                }
            }
        }

        /// <summary>
        /// Starts at most MaxConcurrentLoads minus the loads in flight; with a limit of 2 and one
        /// load running, only the single best queued candidate starts this tick.
        /// </summary>
        private void StartQueuedLoads(float realtimeSeconds)
        {
            int available = _settings.MaxConcurrentLoads - _loadingCount;
            if (available <= 0)
            {
                return;
            }

            _loadCandidates.Clear();
            foreach (PageEntry entry in _activePages.Values)
            {
                if (entry.Status == SceneSpatialPageStatus.Queued)
                {
                    _loadCandidates.Add(entry);
                }
            }

            _loadCandidates.Sort(_candidateComparer);
            int toStart = Math.Min(available, _loadCandidates.Count);
            // A failed start raises PageLoadFailed, whose handler may dispose the streamer, so the
            // loop stops once that happens.
            for (int i = 0; i < toStart && !_disposed; i++)
            {
                StartLoad(_loadCandidates[i], realtimeSeconds);
            }
        }

        /// <summary>
        /// The entry is marked Loading before the loader runs. If the loader throws or returns a
        /// null task, the cancellation source is disposed and the attempt becomes a failure without
        /// taking a load slot.
        /// </summary>
        private void StartLoad(PageEntry entry, float realtimeSeconds)
        {
            entry.AttemptCount++;
            entry.Status = SceneSpatialPageStatus.Loading;
            entry.Cancellation = new CancellationTokenSource();

            try
            {
                entry.LoadTask = _loader.LoadAsync(entry.Descriptor, entry.Cancellation.Token);
                if (entry.LoadTask == null)
                {
                    throw new InvalidOperationException("Page loader returned a null task.");
                }

                // Counted only once a task exists, matching the single decrement in harvesting or
                // cancelling.
                _loadingCount++;
            }
            catch (Exception exception)
            {
                DisposeCancellation(entry);
                entry.LoadTask = null;
                RegisterFailure(entry, exception.Message, realtimeSeconds);
            }
        }

        /// <summary>
        /// Leaves the entry tracked as Failed; ReconcileActivePages decides on a retry from
        /// AttemptCount and RetryAt. A null or whitespace message is replaced, so LastError and the
        /// event always carry readable text.
        /// </summary>
        private void RegisterFailure(PageEntry entry, string error, float realtimeSeconds)
        {
            entry.Status = SceneSpatialPageStatus.Failed;
            entry.LastError = string.IsNullOrWhiteSpace(error)
                ? "Unknown page load failure."
                : error;
            entry.RetryAt = realtimeSeconds + _settings.RetryDelaySeconds;
            InvokeSafely(PageLoadFailed, entry.Descriptor.PageCoord, entry.LastError);
        }

        /// <summary>
        /// Clears the entry first, so it is already Unloaded if a handler looks at it; the caller
        /// removes it from _activePages. A release exception is logged, so one bad page cannot stop
        /// an unload pass or Dispose.
        /// </summary>
        private void UnloadPage(PageEntry entry)
        {
            SceneSpatialLoadedPage page = entry.LoadedPage;
            Vector2Int coord = entry.Descriptor.PageCoord;
            entry.LoadedPage = null;
            entry.Status = SceneSpatialPageStatus.Unloaded;

            // An entry with no page has nothing to remove, report or release.
            if (page == null)
            {
                return;
            }

            _loadedPages.Remove(page);
            InvokeSafely(PageUnloaded, coord);
            try
            {
                page.Release();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Scene Spatial page release failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Abandons a Loading entry. The token is cancelled before its source is disposed, because
        /// Cancel on a disposed source throws. Any lease the loader still produces is disposed at
        /// once if the task has finished, or by a continuation when it does.
        /// </summary>
        private void CancelAndReleaseLateLoad(PageEntry entry)
        {
            Task<ISceneSpatialPageLease> task = entry.LoadTask;
            entry.LoadTask = null;
            if (entry.Cancellation != null)
            {
                entry.Cancellation.Cancel();
            }

            DisposeCancellation(entry);
            entry.Status = SceneSpatialPageStatus.Unloaded;
            // Guarded so the count cannot drop below zero.
            if (_loadingCount > 0)
            {
                _loadingCount--;
            }

            if (task == null)
            {
                return;
            }

            if (task.IsCompleted)
            {
                ReleaseCompletedTaskLease(task);
            }
            else
            {
                // ExecuteSynchronously on the default scheduler means the lease may be disposed on
                // the thread that completes the task or on a thread pool thread, not the one
                // calling Tick.
                task.ContinueWith(
                    ReleaseCompletedTaskLease,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Only a task that ran to completion carries a lease; faulted or cancelled tasks are
        /// ignored. A disposal error is logged because this may run inside a continuation whose
        /// result nobody observes.
        /// </summary>
        private static void ReleaseCompletedTaskLease(Task<ISceneSpatialPageLease> task)
        {
            if (task.Status != TaskStatus.RanToCompletion)
            {
                return;
            }

            try
            {
                if (task.Result != null)
                {
                    task.Result.Dispose();
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Late Scene Spatial page release failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Calls each subscriber separately, so an exception in one handler is logged, the
        /// remaining handlers still run, and nothing escapes into Tick or Dispose.
        /// </summary>
        private static void InvokeSafely<T>(Action<T> handlers, T argument)
        {
            if (handlers == null)
            {
                return;
            }

            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<T>)invocationList[i])(argument);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Scene Spatial event handler failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Same per-subscriber isolation for the two-argument PageLoadFailed event.
        /// </summary>
        private static void InvokeSafely<T1, T2>(Action<T1, T2> handlers, T1 argument1, T2 argument2)
        {
            if (handlers == null)
            {
                return;
            }

            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<T1, T2>)invocationList[i])(argument1, argument2);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Scene Spatial event handler failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Works on entries whose source was never created or was already disposed.
        /// </summary>
        private static void DisposeCancellation(PageEntry entry)
        {
            if (entry.Cancellation == null)
            {
                return;
            }

            entry.Cancellation.Dispose();
            entry.Cancellation = null;
        }

        /// <summary>
        /// Chebyshev distance in pages, the larger of the x and y differences; observer (2,3) and
        /// page (5,1) give max(3,2)=3. Computed in long and clamped, so coordinates at opposite
        /// ends of the int range give int.MaxValue instead of overflowing.
        /// </summary>
        private int DistanceFromObserver(Vector2Int coord)
        {
            long deltaX = Math.Abs((long)coord.x - _observerPage.x);
            long deltaY = Math.Abs((long)coord.y - _observerPage.y);
            long distance = Math.Max(deltaX, deltaY);
            return distance <= int.MaxValue ? (int)distance : int.MaxValue;
        }

        /// <summary>
        /// Adds in long and fails instead of wrapping when the result leaves the int range, for
        /// example origin x = int.MaxValue with offset 1.
        /// </summary>
        private static bool TryOffset(
            Vector2Int origin,
            int offsetX,
            int offsetY,
            out Vector2Int result)
        {
            long x = (long)origin.x + offsetX;
            long y = (long)origin.y + offsetY;
            if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue)
            {
                result = default(Vector2Int);
                return false;
            }

            result = new Vector2Int((int)x, (int)y);
            return true;
        }

        /// <summary>
        /// Rejects a manifest whose version is not 2, whose Pages array is null, whose ChunkSize is
        /// not finite and positive, whose ChunksPerPage is not positive or whose origin is not
        /// finite. It also rejects duplicate page coordinates and pages with a blank AssetPath,
        /// each with an ArgumentException naming the manifest parameter.
        /// </summary>
        private static void ValidateManifest(SceneSpatialWorldManifest manifest)
        {
            if (manifest.Version != 2)
            {
                throw new ArgumentException(
                    string.Format(
                        "Unsupported manifest version {0}.",
                        manifest.Version),
                    nameof(manifest));
            }

            if (manifest.Pages == null)
            {
                throw new ArgumentException("Manifest Pages array is null.", nameof(manifest));
            }

            if (manifest.ChunkSize <= 0f || float.IsNaN(manifest.ChunkSize) || float.IsInfinity(manifest.ChunkSize))
            {
                throw new ArgumentException("Manifest ChunkSize must be finite and positive.", nameof(manifest));
            }

            if (manifest.ChunksPerPage <= 0)
            {
                throw new ArgumentException("Manifest ChunksPerPage must be positive.", nameof(manifest));
            }

            if (float.IsNaN(manifest.OriginXZ.x) || float.IsInfinity(manifest.OriginXZ.x) ||
                float.IsNaN(manifest.OriginXZ.y) || float.IsInfinity(manifest.OriginXZ.y))
            {
                throw new ArgumentException("Manifest OriginXZ must be finite.", nameof(manifest));
            }

            HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
            for (int i = 0; i < manifest.Pages.Length; i++)
            {
                SceneSpatialPageDescriptor descriptor = manifest.Pages[i];
                if (!seen.Add(descriptor.PageCoord))
                {
                    throw new ArgumentException(
                        string.Format(
                            "Manifest contains duplicate page {0}.",
                            descriptor.PageCoord),
                        nameof(manifest));
                }

                if (string.IsNullOrWhiteSpace(descriptor.AssetPath))
                {
                    throw new ArgumentException(
                        string.Format(
                            "Manifest page {0} has no AssetPath.",
                            descriptor.PageCoord),
                        nameof(manifest));
                }
            }
        }

        /// <summary>
        /// NaN and infinity are rejected in each of the three components.
        /// </summary>
        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Used by the mutating entry points; GetStatus, TryGetLoadedPage and IsRetryExhausted skip
        /// it and report nothing tracked after Dispose, because the dictionary is cleared.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("SceneSpatialPageStreamer");
            }
        }
    }
}
