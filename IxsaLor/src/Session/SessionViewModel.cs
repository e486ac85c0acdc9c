/*
 * Presents a device session to a user interface as bindable state and commands, built on an
 * ISession and a dispatch delegate that every collection and flag update is routed through.
 * Session events for session state, recording status, progress, record information, firmware
 * update and shared variables are turned into property changes. After most of those changes,
 * UpdateProperties works out the Can and Is flags again from the recording status, the busy state
 * and the transfer choices. Long operations such as downloads, uploads and firmware updates go
 * through StartBusy and StopBusy. These create and drop the CancellationTokenSource that the
 * cancel command and the transfer calls share. Selecting signals sends new record settings to the
 * device, one request at a time under an async lock.
 */
namespace IxsaLor.Session
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using FrameworkExtensions;


    /// <summary>
    /// Holds one session until Dispose unhooks its handlers. Results are reported through three
    /// channels: PropertyChanged, UserMessage for text meant for the user, and Problems for
    /// IProblemSource listeners.
    /// </summary>
    public class SessionViewModel : INotifyPropertyChanged, IDisposable, IProblemSource
    {
        /// <summary>
        /// Download reads a device buffer into a file. Upload sends the loaded input file into a
        /// buffer. Transfer switches on this value to choose GetAsync or SetAsync.
        /// </summary>
        public enum DataTransferDirection { Download = 0x00, Upload = 0x01 }

        /// <summary>
        /// Wraps one SignalDefinition with a selection flag for the signal list. Selectors made by
        /// OnSessionStateChanged carry a handler that sends new record settings whenever any
        /// selector's property changes.
        /// </summary>
        public class SignalSelector : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public SignalDefinition Definition { get; set; }
            /// <summary>
            /// The store is handed to PropertyChanged.Fire as an action rather than done before it,
            /// so the event helper decides how the change and the notification are ordered.
            /// </summary>
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    PropertyChanged.Fire(this, () =>
                    {
                        isSelected = value;
                    });
                }
            }
            private bool isSelected;

            /// <summary>
            /// Name and Description read straight through to Definition, so Definition must be set
            /// before either is read.
            /// </summary>
            public string Name
            {
                get { return Definition.Name; }
            }

            public string Description
            {
                get { return Definition.Description; }
            }
        }

        /// <summary>
        /// Both arguments are asserted non-null. dispatch is kept and used for every change to
        /// Signals, Variables and the derived flags, so it must run the given action where bindings
        /// may be updated.
        /// </summary>
        public SessionViewModel(ISession session, Action<Action> dispatch)
        {
            Diagnostics.Assert(session != null);
            Diagnostics.Assert(dispatch != null);

            this.Session = session;
            this.Dispatch = dispatch;
            this.OpenRecording = true;

            // Order matters here. Commands take the Property objects that CreateProperties builds,
            // and UpdateProperties walks Signals through GetSelectedSignalIds, so Signals must
            // exist before that first call.
            CreateProperties();
            CreateCommands();
            this.Signals = new ObservableCollection<SignalSelector>();
            UpdateProperties();

            Session.SessionStateProperty.HasChangedTo += OnSessionStateChanged;
            Session.SignalSource.SignalRecordStatusProperty.HasChangedTo += OnSignalRecordStatusChanged;
            Session.SignalSource.SignalRecordProgressProperty.HasChangedTo += OnSignalRecordProgressChanged;
            Session.SignalSource.SignalRecordInformationProperty.HasChangedTo += OnSignalRecordInformationChanged;
            Session.FirmwareUpdate.FirmwareUpdateStateProperty.HasChangedTo += OnFirmwareUpdateStateChanged;
            Session.FirmwareUpdate.FirmwareUpdateProgressProperty.HasChangedTo += OnFirmwareUpdateProgressChanged;
            // The lambda is kept in sharedVariablesChanged so that Dispose can remove the same
            // delegate. Add appends only the new items that pass the filter. Any other action,
            // such as remove or reset, rebuilds the whole Variables list.
            Session.SharedVariableSource.SharedVariables.CollectionChanged += sharedVariablesChanged = (s, e) =>
            {
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        AddVariables(e.NewItems);
                        break;
                    default:
                        UpdateVariables();
                        break;
                }
            };
        }

        /// <summary>
        /// Removes every session handler that the constructor attached. It then clears Session, so
        /// a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Session != null)
            {
                Session.SessionStateProperty.HasChangedTo -= OnSessionStateChanged;
                Session.SignalSource.SignalRecordStatusProperty.HasChangedTo -= OnSignalRecordStatusChanged;
                Session.SignalSource.SignalRecordProgressProperty.HasChangedTo -= OnSignalRecordProgressChanged;
                Session.SignalSource.SignalRecordInformationProperty.HasChangedTo -= OnSignalRecordInformationChanged;
                Session.FirmwareUpdate.FirmwareUpdateStateProperty.HasChangedTo -= OnFirmwareUpdateStateChanged;
                Session.FirmwareUpdate.FirmwareUpdateProgressProperty.HasChangedTo -= OnFirmwareUpdateProgressChanged;
                Session.SharedVariableSource.SharedVariables.CollectionChanged -= sharedVariablesChanged;
                Session = null;
            }
        }

        /// <summary>
        /// Runs as async void from the session state event, so exceptions are not returned to any
        /// caller. Operational builds one selector per signal definition, reads firmware properties
        /// and the signal limit, then sets IsOperational. Any other state clears firmware info and
        /// the signal list.
        /// </summary>
        async void OnSessionStateChanged(SessionState state)
        {
            PropertyChangedEventHandler handler;

            handler = null;

            switch (state)
            {
                case SessionState.Operational:
                    foreach (var definition in Session.SignalSource.GetSignalDefinitions())
                    {
                        var selector = new SignalSelector();

                        selector.Definition = definition;
                        // The ?? makes one lambda on the first pass and attaches that same
                        // delegate to every selector in the loop. Each change then sends a whole
                        // new SignalRecordSettings built from all the selected ids, not just the
                        // one that changed.
                        selector.PropertyChanged += handler ??
                            (handler = async (s, e) =>
                            {
                                try
                                {
                                    // The lock makes settings requests wait on each other and on
                                    // selector additions, so two quick clicks cannot send
                                    // overlapping requests.
                                    using (await signalsLock.LockAsync().ConfigureAwait(false))
                                    {
                                        var settings = new SignalRecordSettings();

                                        settings.Period = 5;
                                        settings.SignalIds = GetSelectedSignalIds();

                                        var result = await Session.SignalSource.RequestSignalRecordSettingsAsync(settings).ConfigureAwait(false);

                                        // If the reply is Completed but the device echoed
                                        // different ids or a different period, that is reported as
                                        // a problem. Failed rethrows the error so the catch below
                                        // reports it. The finally then works out the record flags
                                        // again.
                                        switch (result.Status)
                                        {
                                            case TransactionStatus.Completed:
                                                if (!result.SignalIds.HasSameValueAs(settings.SignalIds))
                                                    OnProblem("Signals do not match");
                                                if (result.Period != settings.Period)
                                                    OnProblem("Period does not match");
                                                break;

                                            case TransactionStatus.Failed:
                                                throw result.Error;
                                        }
                                    }
                                }
                                catch (Exception er)
                                {
                                    OnProblem(er);
                                }
                                finally
                                {
                                    UpdateProperties();
                                }
                            });

                        // The lock is held around the dispatch of each Add, so a settings request
                        // cannot read Signals while it is being filled.
                        using (await signalsLock.LockAsync().ConfigureAwait(false))
                            Dispatch(() =>
                            {
                                Signals.Add(selector);
                            });

                    }

                    FirmwareVersion = Session.GetProductProperty(ProductPropertyName.Firmware);
                    FirmwareBuild = Session.GetProductProperty(ProductPropertyName.Build);
                    FirmwareDate = Session.GetProductProperty(ProductPropertyName.BuildDate);

                    // If the MaxRecordSignals text is missing or does not parse, maximum stays 0
                    // and the limit becomes Int32.MaxValue. For example "8" gives 8, and an
                    // unparseable value gives no limit. Until this runs the value is 0, and
                    // CanRecord stays false.
                    int maximum; Int32.TryParse(Session.GetProductProperty(ProductPropertyName.MaxRecordSignals), out maximum);
                    MaximumRecordSignals = (maximum == 0 ? Int32.MaxValue : maximum);

                    IsOperational = true;
                    break;

                // Leaving the operational state drops the firmware strings, then clears Signals
                // under the same lock used for adding, so stale selectors are not kept.
                default:
                    IsOperational = false;
                    FirmwareVersion = null;
                    FirmwareBuild = null;
                    FirmwareDate = null;
                    using (await signalsLock.LockAsync().ConfigureAwait(false))
                        this.Dispatch(Signals.Clear);
                    break;
            }
        }

        /// <summary>
        /// For Erased, Recording, Erasing and Loading, the stored record information no longer
        /// matches the device's contents, so it is dropped. Downloads and the Recording transfer
        /// check stay disabled until new information arrives.
        /// </summary>
        void OnSignalRecordStatusChanged(SignalRecordStatus status)
        {
            switch (status)
            {
                case SignalRecordStatus.Erased:
                case SignalRecordStatus.Recording:
                case SignalRecordStatus.Erasing:
                case SignalRecordStatus.Loading:
                    SignalRecordInformation = null;
                    break;
            }

            UpdateProperties();
        }

        void OnSignalRecordProgressChanged(float progress)
        {
            RecordProgress = progress;
        }

        void OnSignalRecordInformationChanged(ISignalRecordInformation recordInformation)
        {
            this.SignalRecordInformation = recordInformation;
            UpdateProperties();
        }

        /// <summary>
        /// The enum name is shown as the status text. UpdateFirmware writes Uploading here itself
        /// before the upload begins.
        /// </summary>
        void OnFirmwareUpdateStateChanged(FirmwareUpdateState state)
        {
            FirmwareUpdateStatus = state.ToString();
        }

        void OnFirmwareUpdateProgressChanged(float value)
        {
            FirmwareUpdateProgress = value;
        }

        public string AppInfo { get; set; }

        /// <summary>
        /// The view supplies these hooks. LoadFile takes a dialog title and filter and returns the
        /// data, name and info, or null when cancelled. SaveFile takes bytes, title, filter list,
        /// default extension, suggested name and an open-after-save flag. DumpBuffer turns a
        /// downloaded buffer into text.
        /// </summary>
        public Func<string, string, LoadFileResult> LoadFile { get; set; }
        public Action<byte[], string, string, string, string, bool> SaveFile { get; set; }
        public Func<DataTransferBuffer, IList<byte>, string> DumpBuffer { get; set; }

        /// <summary>
        /// These are built by CreateProperties from the matching getters. Each is passed to
        /// Property.Set in its setter and given to a UiCommand in CreateCommands.
        /// </summary>
        public Property<bool> CanRecordProperty { get; private set; }
        public Property<bool> CanStopProperty { get; private set; }
        public Property<bool> CanEraseProperty { get; private set; }
        public Property<bool> IsErasedProperty { get; private set; }
        public Property<bool> CanDownloadProperty { get; private set; }
        public Property<bool> CanPlayProperty { get; private set; }
        public Property<bool> CanTransferProperty { get; private set; }
        public Property<bool> CanUpdateFirmwareProperty { get; private set; }
        public Property<bool> CanCancelProperty { get; private set; }
        public Property<bool> IsFileNeededProperty { get; private set; }
        public Property<bool> IsBusyProperty { get; private set; }
        public Property<bool> IsOperationalProperty { get; private set; }
        public Property<string> SignalRecordStatusProperty { get; private set; }

        private bool isOperational;
        private bool isBusy;
        private bool canRecord;
        private bool canStop;
        private bool canErase;
        private bool isErased;
        private bool canDownload;
        private bool canGetSample;
        private bool canPlay;
        private bool canTransfer;
        /// <summary>
        /// TransferStart and TransferCount are the range for buffer downloads and for the upload
        /// start offset. They also appear in hex in the default download file name.
        /// </summary>
        private uint transferStart;
        private uint transferCount;
        private float transferProgress;
        private float recordProgress;
        private string recordStatus;
        private string recordingNotes;
        private bool isFileNeeded;
        private string inputFileInfo;
        private DataTransferBuffer transferBuffer;
        private DataTransferDirection transferDirection;
        private bool openDownload;
        private bool canUpdateFirmware;
        private string firmwareVersion;
        private string firmwareBuild;
        private string firmwareDate;
        private string firmwareUpdateStatus;
        private float firmwareUpdateProgress;
        /// <summary>
        /// Non-null only between StartBusy and StopBusy, apart from the early reset in
        /// UpdateFirmware. CanCancel is derived from whether it is null.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool canCancel;
        private System.Collections.Specialized.NotifyCollectionChangedEventHandler sharedVariablesChanged;

        public bool IsOperational
        {
            get { return isOperational; }
            set
            {
                Property.Set(ref isOperational, value, OnPropertyChanged, IsOperationalProperty);
            }
        }

        /// <summary>
        /// UpdateProperties is also passed to Property.Set here. IsTransferReady and IsUpdateReady
        /// read IsBusy, so the transfer and firmware flags must be worked out again when it
        /// changes.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }

            set
            {
                Property.Set(ref isBusy, value, null,
                    UpdateProperties,
                    OnPropertyChanged, IsBusyProperty);
            }
        }

        public bool CanRecord
        {
            get { return canRecord; }
            set
            {
                Property.Set(ref canRecord, value, OnPropertyChanged, CanRecordProperty);
            }
        }

        public bool CanStop
        {
            get { return canStop; }
            set
            {
                Property.Set(ref canStop, value, OnPropertyChanged, CanStopProperty);
            }
        }

        public bool CanErase
        {
            get { return canErase; }
            set
            {
                Property.Set(ref canErase, value, OnPropertyChanged, CanEraseProperty);
            }
        }

        public bool IsErased
        {
            get { return isErased; }
            set
            {
                Property.Set(ref isErased, value, OnPropertyChanged, IsErasedProperty);
            }
        }

        public bool CanDownload
        {
            get { return canDownload; }
            set
            {
                Property.Set(ref canDownload, value, OnPropertyChanged, CanDownloadProperty);
            }
        }

        /// <summary>
        /// Unlike most flags, this one has no Property object, so no command depends on it. It is
        /// only raised through OnPropertyChanged.
        /// </summary>
        public bool CanGetSample
        {
            get { return canGetSample; }
            set
            {
                Property.Set(ref canGetSample, value, OnPropertyChanged);
            }
        }

        public bool CanPlay
        {
            get { return this.canPlay; }
            set
            {
                Property.Set(ref canPlay, value, OnPropertyChanged, CanPlayProperty);
            }
        }

        public bool CanTransfer
        {
            get { return canTransfer; }
            set
            {
                Property.Set(ref canTransfer, value, OnPropertyChanged, CanTransferProperty);
            }
        }


        public uint TransferStart
        {
            get { return transferStart; }
            set
            {
                Property.Set(ref transferStart, value, OnPropertyChanged);
            }
        }

        public uint TransferCount
        {
            get { return transferCount; }
            set
            {
                Property.Set(ref transferCount, value, OnPropertyChanged);
            }
        }

        public float TransferProgress
        {
            get { return transferProgress; }
            set
            {
                Property.Set(ref transferProgress, value, OnPropertyChanged);
            }
        }

        public float RecordProgress
        {
            get { return recordProgress; }
            set
            {
                Property.Set(ref recordProgress, value, OnPropertyChanged);
            }
        }

        public string RecordStatus
        {
            get { return recordStatus; }
            set
            {
                Property.Set(ref recordStatus, value, OnPropertyChanged, SignalRecordStatusProperty);
            }
        }

        /// <summary>
        /// Passed as the open flag to SaveFile for recording downloads. OpenDownload plays the same
        /// role for other buffers.
        /// </summary>
        public bool OpenRecording
        {
            get { return openRecording; }
            set
            {
                Property.Set(ref openRecording, value, OnPropertyChanged);
            }
        }

        private bool openRecording = true;

        public string RecordingNotes
        {
            get { return recordingNotes; }
            set
            {
                Property.Set(ref recordingNotes, value, OnPropertyChanged);
            }
        }

        public bool IsFileNeeded
        {
            get { return isFileNeeded; }
            set
            {
                Property.Set(ref isFileNeeded, value, OnPropertyChanged, IsFileNeededProperty);
            }
        }

        public string InputFileInfo
        {
            get { return inputFileInfo; }
            set
            {
                Property.Set(ref inputFileInfo, value, OnPropertyChanged);
            }
        }

        public string InputFileName
        {
            get { return inputFileName; }
            set
            {
                Property.Set(ref inputFileName, value, OnPropertyChanged);
            }
        }
        /// <summary>
        /// This text is shown before any file has been chosen. SelectFile replaces it with the
        /// picked file's name.
        /// </summary>
        private string inputFileName = "Select File";

        /// <summary>
        /// Changing the buffer, like changing TransferDirection, works out the flags again.
        /// IsFileNeeded, IsTransferReady and IsTransferDivisible all depend on the pair.
        /// </summary>
        public DataTransferBuffer TransferBuffer
        {
            get { return transferBuffer; }
            set
            {
                Property.Set(ref transferBuffer, value, UpdateProperties,
                    OnPropertyChanged);
            }
        }

        /// <summary>
        /// A new array is built on each read. It lists the buffers offered for transfer, in the
        /// order they are shown.
        /// </summary>
        public DataTransferBuffer[] TransferBuffers
        {
            get
            {
                return new DataTransferBuffer[] {
                    DataTransferBuffer.Accumulator,
					DataTransferBuffer.ApplicationStorage,
                    DataTransferBuffer.Cadence,
                    DataTransferBuffer.FirmwareImage,
                    DataTransferBuffer.Flash,
                    DataTransferBuffer.Memory,
                    DataTransferBuffer.Recording,
					DataTransferBuffer.TroubleLog
                };
            }
        }

        public DataTransferDirection TransferDirection
        {
            get { return transferDirection; }
            set
            {
                Property.Set(ref transferDirection, value, UpdateProperties,
                    OnPropertyChanged);
            }
        }

        public IEnumerable<DataTransferDirection> TransferDirections
        {
            get
            {
                return new DataTransferDirection[] {
					DataTransferDirection.Download,
					DataTransferDirection.Upload
                };
            }
        }

        public bool OpenDownload
        {
            get { return openDownload; }
            set
            {
                Property.Set(ref this.openDownload, value, OnPropertyChanged);
            }
        }

        public bool CanUpdateFirmware
        {
            get { return canUpdateFirmware; }
            set
            {
                Property.Set(ref canUpdateFirmware, value, OnPropertyChanged, CanUpdateFirmwareProperty);
            }
        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set
            {
                Property.Set(ref firmwareVersion, value, OnPropertyChanged);
            }
        }

        public string FirmwareBuild
        {
            get { return firmwareBuild; }
            set
            {
                Property.Set(ref firmwareBuild, value, OnPropertyChanged);
            }
        }

        public string FirmwareDate
        {
            get { return firmwareDate; }
            set
            {
                Property.Set(ref firmwareDate, value, OnPropertyChanged);
            }
        }

        public string FirmwareUpdateStatus
        {
            get { return firmwareUpdateStatus; }
            set
            {
                Property.Set(ref firmwareUpdateStatus, value, OnPropertyChanged);
            }
        }

        public float FirmwareUpdateProgress
        {
            get { return firmwareUpdateProgress; }
            set
            {
                Property.Set(ref firmwareUpdateProgress, value, OnPropertyChanged);
            }
        }

        /// <summary>
        /// Setting this also runs UpdateProperties, so CancelCommand follows the life of the
        /// source.
        /// </summary>
        CancellationTokenSource Cancellation
        {
            get { return cancellation; }
            set
            {
                Property.Set(ref cancellation, value, UpdateProperties,
                    OnPropertyChanged);
            }
        }

        bool CanCancel
        {
            get { return canCancel; }
            set
            {
                Property.Set(ref canCancel, value, OnPropertyChanged, CanCancelProperty);
            }
        }

        /// <summary>
        /// Loaded by SelectFile and used as-is for uploads. Null or empty data keeps
        /// IsTransferReady false for uploads.
        /// </summary>
        IList<byte> InputFileData { get; set; }

        public ObservableCollection<VariableViewModel> Variables
        {
            get { return this.variableList; }
        }

        ObservableCollection<VariableViewModel> variableList = new ObservableCollection<VariableViewModel>();

        /// <summary>
        /// Each change rebuilds Variables through UpdateVariables, so the visible list always
        /// matches the current filter.
        /// </summary>
        public string VariableFilter
        {
            get { return variableFilter; }
            set
            {
                Property.Set(ref variableFilter, value, UpdateVariables, OnPropertyChanged);
            }
        } string variableFilter;

        /// <summary>
        /// Makes the selector additions in OnSessionStateChanged and the settings requests from
        /// selector changes take turns.
        /// </summary>
        AsyncLock signalsLock = new AsyncLock();

        public ICommand RecordCommand { get; private set; }
        public ICommand StopCommand { get; private set; }
        public ICommand EraseCommand { get; private set; }
        public ICommand DownloadCommand { get; private set; }
        public ICommand PlayCommand { get; private set; }
        public ICommand SelectFileCommand { get; private set; }
        public ICommand TransferCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand FirmwareCommand { get; private set; }
        public ICommand TestCommand { get; private set; }

        public ObservableCollection<SignalSelector> Signals { get; private set; }

        ISession Session { get; set; }
        Action<Action> Dispatch { get; set; }
        ISignalRecordInformation SignalRecordInformation { get; set; }
        /// <summary>
        /// Upper bound on how many signals may be selected before CanRecord goes false. It is set
        /// when the session becomes operational.
        /// </summary>
        int MaximumRecordSignals { get; set; }

        /// <summary>
        /// Runs through Dispatch, because the event may be raised off the UI thread. Items that are
        /// not ISharedVariable become null after the cast and are passed to IsIncluded as null.
        /// </summary>
        void AddVariables(IList items)
        {
            Dispatch(()=>
             {
                 foreach (var _item in items)
                     if(IsIncluded(_item as ISharedVariable))
                         this.Variables.Add(new VariableViewModel(_item as ISharedVariable));
             });
        }

        void UpdateVariables()
        {
            Dispatch(() =>
            {
                this.Variables.Clear();

                // ToArray takes a snapshot, so a collection change during the rebuild cannot break
                // the enumeration.
                foreach (var _variable in this.Session.SharedVariableSource.SharedVariables.ToArray())
                    if (IsIncluded(_variable))
                        Variables.Add(new VariableViewModel(_variable));

            });
        }

        /// <summary>
        /// A blank filter lets everything through. Otherwise the filter is split on spaces, and a
        /// variable passes if any piece is a case-insensitive substring of its name. For example,
        /// "temp volt" matches "BatteryVoltage".
        /// </summary>
        bool IsIncluded(ISharedVariable variable)
        {
            if (VariableFilter.IsNullOrBlank())
                return true;

            foreach (var _filter in this.VariableFilter.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries))
                if (variable.Definition.Name.ToLower().Contains(_filter.ToLower()))
                    return true;

            return false;
        }

        /// <summary>
        /// Erase goes through this confirmation dialog first. Only the "OK" response goes on to the
        /// action. Cancel, or any other reply, does nothing. For Erase the question reads "...erase
        /// the recording?" because the action name is lower-cased.
        /// </summary>
        void DoSignalRecordActionWithCheck(SignalRecordAction action)
        {
            var _callback = new Action<string>(response =>
            {
                if (response == "OK")
                    DoSignalRecordAction(action);
            });

            UserInterface.ModalUserMessage(
                handler: _callback,
                title: "{0} Recording".Using(action),
                message: "Are you sure you want to {0} the recording?".Using(
                    action.ToString().ToLower()),
                cancel: "Cancel",
                options: new[] { "OK" } );
        }

        /// <summary>
        /// Only a Failed result produces a user message. Other statuses end quietly, and the flags
        /// follow from the recording status events that the device sends afterwards.
        /// </summary>
        async void DoSignalRecordAction(SignalRecordAction action)
        {
            var _result = await Session
                .SignalSource
                .RequestSignalRecordActionAsync(action);

            switch(_result.Status)
            {
                case TransactionStatus.Failed:
                    this.UserMessage(_result.Error.Message);
                    break;
            }
        }

        /// <summary>
        /// Downloads the device recording, decodes it, wraps it with session details and notes, and
        /// saves it as a diagnostic file. StartBusy comes first and StopBusy is in finally, so
        /// every exit, including the early return on missing information, clears the busy state.
        /// </summary>
        async void DownloadRecording()
        {
            try
            {
                StartBusy();

                if (this.SignalRecordInformation==null)
                {
                    this.UserMessage("Internal error.  Signal record information is missing.");
                    return;
                }

                List<Variable> variables = new List<Variable>();
                
                var _signals = GetSignalDefs(this.SignalRecordInformation);
                // Notes and record information are copied before the first await, so edits or
                // status events during the download do not change what is written.
                var _notes = this.RecordingNotes;
                var _info = this.SignalRecordInformation;
                var _failedIds = new List<byte>();

                // Only readable variables without a valid value are re-fetched, in batches. The
                // list is sent once it holds more than five ids, so requests carry six ids. With
                // 14 stale variables that gives two fetches of six, then the remaining two after
                // the loop.
                foreach (var _variable in this.Session.SharedVariableSource.SharedVariables)
                {
                    if (_variable.Definition.IsWriteOnly || _variable.IsValid)
                        continue;

                    if (_failedIds.Count > 5)
                    {
                        await this.Session.SharedVariableSource.FetchSharedVariableValuesAsync(
                            variableIds: _failedIds.ToArray());
                        _failedIds.Clear();
                    }

                    _failedIds.Add(_variable.Definition.Id);
                }

                if(_failedIds.Count > 0)
                    await Session.SharedVariableSource.FetchSharedVariableValuesAsync(
                           variableIds: _failedIds.ToArray());



                // The capture happens after the refresh, so the file holds values that were just
                // fetched rather than stale ones.
                foreach (var _variable in Session.SharedVariableSource.SharedVariables)
                    variables.Add(_variable.Capture());

                // Uses ProgressCallbackDelegate, which moves both the transfer and the record
                // progress bars. Any status other than Completed skips saving without a message.
                var _result = await Session.DataTransfer.GetAsync(DataTransferBuffer.Recording, 
                    progressCallback: ProgressCallbackDelegate,
                    cancellationToken: this.Cancellation.Token);

                if (_result.Status == TransactionStatus.Completed)
                {
                    var _data = new DiagnosticData
                    {
                        Application = this.AppInfo,
                        Session = new DiagnosticData.SessionInformation(Session),
                        Notes = _notes
                    };

                    var _recording = new SignalRecording
                    {
                        StartTimeUtc = _info.StartTimeUtc,
                        Period = _info.Period
                    };

                    // Decoding takes the sample count from the record information and the signal
                    // definitions in the order of its ids. A non-null error is passed to
                    // Diagnostics.Fail and nothing is saved.
                    var _error = _recording.FromRaw(_result.Data, 
                        samples: _info.SampleCount,
                        signals: _signals,
                        signalIds: null, 
                        variables: variables);

                    if (_error == null)
                    {
                        _data.Recordings.Add(_recording);
                        var _bytes = _data.Encode().ToArray();
                        SaveToFile(DataTransferBuffer.Recording, _bytes, OpenRecording);
                    }
                    else
                    {
                        Diagnostics.Fail(_error);
                    }
                }
            }
            finally
            {
                StopBusy();
            }
        }


        /// <summary>
        /// Download of the Recording buffer is handed to DownloadRecording before StartBusy,
        /// because that method manages busy state itself. Every other direction and buffer pair is
        /// handled here, and StopBusy runs in finally.
        /// </summary>
        async void Transfer()
        {
            if ((TransferDirection == DataTransferDirection.Download) &&
                (TransferBuffer == DataTransferBuffer.Recording))
            {
                this.DownloadRecording();
                return;
            }

            try
            {
                StartBusy();

                IDataTransferResult _result, _setResult;


                if (TransferDirection == DataTransferDirection.Download)
                {
                    _result = await Session.DataTransfer.GetAsync(TransferBuffer,
                        progressCallback: GetProgressCallbackDelegate,
                        cancellationToken: Cancellation.Token,
                        start: TransferStart,
                        count: TransferCount);

                    if (_result.Status == TransactionStatus.Completed)
                    {
                        // A completed download with no data is treated as empty, so DumpBuffer and
                        // ToArray get a list rather than null.
                        var _data = _result.Data == null ? new List<byte>() : _result.Data;
                        byte[] _bytes;

                        // These three buffers are turned into text by the view's DumpBuffer and
                        // saved as CSV, matching the names chosen in SaveToFile. Other buffers are
                        // saved as raw bytes.
                        switch (TransferBuffer)
                        {
                            case DataTransferBuffer.Accumulator:
                            case DataTransferBuffer.TroubleLog:
                            case DataTransferBuffer.Cadence:
                                _bytes = this.DumpBuffer(this.TransferBuffer, _data).ToBytes();
                                break;

                            default:
                                _bytes = _data.ToArray();                     
                                break;
                        }

                        SaveToFile(TransferBuffer, _bytes, OpenDownload, start: TransferStart, count: TransferCount);
                    }
                    else
                    {
                        OnUserMessage("Transfer {0}.  {1}".Using(_result.Status, _result.Error));
                    }
                }
                else
                {
                    switch(TransferBuffer)
                    {
                        case DataTransferBuffer.Recording:
                        {
                            // The first 100 bytes decide the format, so shorter files are refused
                            // before slicing.
                            if (InputFileData.Count < 100)
                            {
                                OnUserMessage("Input file is too small");
                                return;
                            }

                            SignalRecording _recording;
                            Exception _error;

                            var _header = InputFileData.Slice(0, 100, copy: false);

                            // If the header is all printable text, allowing CR/LF but not extended
                            // characters, the file is read as sensor CSV against the current
                            // signal definitions, skipping bad samples. Otherwise it is decoded as
                            // a diagnostic file.
                            if (_header.ToCharString().HasAllPrintable(crlf: true, extended: false))
                            {
                                _recording = new SignalRecording();
                                _error = _recording.FromSensorCsv(InputFileData.ToCharString(),
                                    signals: GetSignalDefs(),
                                    matchAllSensors: false,
                                    skipBadSamples: true);

                                if (_error != null)
                                {
                                    OnUserMessage(_error.Message);
                                    return;
                                }
                            }
                            else
                            {
                                DiagnosticData _data = new DiagnosticData();
                                _error = _data.DecodeFrd(InputFileData);

                                if (_error != null)
                                {
                                    OnUserMessage(_error.Message);
                                    return;
                                }

                                if (_data.Recordings.Count == 0)
                                {
                                    OnUserMessage("No recordings found in file");
                                    return;
                                }


                                // Only the first recording in a diagnostic file is uploaded, and
                                // any others are ignored.
                                _recording = _data.Recordings[0];
                            }

                            _setResult = await Session.DataTransfer.SetAsync(_recording,
                                progressCallback: SignalProgressCallbackDelegate,
                                cancellationToken: Cancellation.Token);
                            break;
                        }

                        default:
                        {
                            _setResult = await Session.DataTransfer.SetAsync(TransferBuffer,
                                progressCallback: SetProgressCallbackDelegate,
                                cancellationToken: Cancellation.Token,
                                start: TransferStart,
                                data: InputFileData);
                            break;
                        }
                    }

                    if (_setResult.Status != TransactionStatus.Completed)
                    {
                        OnUserMessage("Transfer {0}.  {1}".Using(_setResult.Status, _setResult.Error));
                    }
                }
            }
            finally
            {
                StopBusy();
            }
        }


        /// <summary>
        /// Asks for an image, checks its CRC, uploads it to the FirmwareImage buffer, then asks the
        /// device to apply it. Errors from any step, including the CRC exception, become one user
        /// message. A cancelled or empty file selection ends without a message.
        /// </summary>
        async void UpdateFirmware()
        {
            try
            {
                StartBusy();

                var _file =  LoadFile.Invoke("Select Firmware Image", "Binary|*.bin|All Files|*.*");

                if ((_file != null) && _file.Data.HasElements())
                {
                    // The check runs before any transfer, so an image that fails it never reaches
                    // the device.
                    if (!_file.Data.IsValidCrc())
                        throw new Exception("CRC check failed.");
                
                    FirmwareUpdateStatus = FirmwareUpdateState.Uploading.ToString();
                    var _result = await Session.DataTransfer.SetAsync(DataTransferBuffer.FirmwareImage,
                        progressCallback: FirmwareProgressCallbackDelegate,
                        cancellationToken: Cancellation.Token,
                        start: 0, 
                        data: _file.Data);
                    // Clearing the source here disables CancelCommand once the upload ends, before
                    // the device is told to apply the image. That step takes no token.
                    Cancellation = null;

                    if (_result.Status != TransactionStatus.Completed)
                        throw new Exception("Transfer {0}.  {1}".Using(
                            _result.Status, _result.Error == null ? null : _result.Error.Message));

                    // Only Failed throws. Other statuses end quietly, and progress comes through
                    // the firmware state and progress events.
                    var _update = await Session.FirmwareUpdate.UpdateFirmwareAsync();

                    switch(_update.Status)
                    {
                        case TransactionStatus.Failed: throw _update.Error;
                    }
                }
            }

            catch (Exception e)
            {
                this.OnUserMessage("Unable to update firmware.  " + e.Message);
            }
            finally
            {
                this.StopBusy();
            }
        }

        /// <summary>
        /// Signals the token shared by the running transfer. When nothing is busy, the source is
        /// null and this does nothing.
        /// </summary>
        void Cancel()
        {
            if ( Cancellation!=null)
                Cancellation.Cancel();
        }

        /// <summary>
        /// Toggles subscriptions for volatile, subscribable shared variables, up to the device's
        /// subscription limit. The new state is the opposite of the first chosen variable's state,
        /// so all chosen ids switch together. Errors are reported as problems.
        /// </summary>
        async void Test()
        {
            try
            {
                var _maxText = Session.GetProductProperty(ProductPropertyName.MaxSubscriptions);
                int _max = 0;

                // If MaxSubscriptions does not parse, the limit falls back to 10 ids.
                if (!Int32.TryParse(_maxText, out _max))
                    _max = 10;

                var _ids = new List<byte>();

                foreach(var _var in Session.SharedVariableSource.SharedVariables)
                {
                    if ((_var.Definition.IsVolatile) && _var.Definition.IsSubcribable)
                        _ids.Add(_var.Definition.Id);

                    if(_ids.Count >= _max)
                        break;
                }

                var _state = Session.SharedVariableSource.SharedVariables.First(v => v.Definition.Id == _ids[0]).IsSubscribing;

                await Session.SharedVariableSource.SubscribeSharedVariabesAsync(!_state,
                    variableIds: _ids.ToArray());
            }
            catch (Exception e)
            {
                this.OnProblem(e);
            }
        }

        /// <summary>
        /// Keeps the chosen file's data, name and info for a later upload, then works out the flags
        /// again so the transfer can become enabled. Cancelling the dialog leaves the earlier
        /// selection in place.
        /// </summary>
        void SelectFile()
        {
            try
            {
                var _result = LoadFile.Invoke("Open File", "All Files|*.*");

                if (_result != null)
                {
                    this.InputFileData = _result.Data;
                    this.InputFileName = _result.Name;
                    this.InputFileInfo = _result.Info;
                    UpdateProperties();
                }

            } catch (Exception e)
            {
                Diagnostics.Fail(e);
            }
        }

        /// <summary>
        /// Builds a suggested file name and a filter list from the buffer kind, the device serial,
        /// the firmware version and the local time, then hands the bytes to the view's SaveFile.
        /// Failures are shown to the user.
        /// </summary>
        void SaveToFile(DataTransferBuffer buffer, 
            byte[] output,
            bool open,
            uint start = 0,
            uint count = 0)
        {
            try
            {
                var _title = "Save data to file";
                string _extensions;
                string _extension;

                string _file;

                var _device = this.Session.GetProductProperty(ProductPropertyName.Serial);
                var _firmware = this.Session.GetProductProperty(ProductPropertyName.Firmware);
                var _timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

                // The serial has "-*-" collapsed to "-" before it goes into the file name, so for
                // example "AB-*-12" becomes "AB-12".
                _device = _device.Replace("-*-", "-");

                // Dumped text buffers get a CSV name with serial and firmware. Recordings get a
                // timestamped .frd name. ApplicationStorage gets a binary name without a range.
                // Any other buffer also carries start and count in hex, so different ranges of one
                // buffer get distinct names.
                switch (buffer)
                {
                    case DataTransferBuffer.Accumulator:
                    case DataTransferBuffer.TroubleLog:
                    case DataTransferBuffer.Cadence:
                        _file = String.Format("{0} {1} {2} {3}.csv", buffer, _device, _firmware, _timestamp);
                        _extensions = "Comma separated values|*.csv|Binary|*.bin";
                        _extension = ".csv";
                        break;

                    case DataTransferBuffer.Recording:
                        _file = String.Format("{0}.frd", _timestamp);
                        _extensions = "Device Diagnostics|*.frd|Comma Separated Values|*.csv|Binary|*.bin";
                        _extension = ".frd";
                        break;

                    case DataTransferBuffer.ApplicationStorage:
                        _file = String.Format("{0}_{1}_{2}.bin", buffer, _device, _timestamp);
                        _extensions = "Binary|*.bin";
                        _extension = ".bin";
                        break;

                    default:
                        _file = String.Format("{0}_{1}_{2}_{3}_{4}.bin", buffer, _device, _timestamp,
                            start.ToHex(), 
                            count.ToHex());
                        _extensions = "Binary|*.bin";
                        _extension = ".bin";
                        break;
                }

                SaveFile(output, _title, _extensions, _extension, _file, open);
            }
            catch (Exception e)
            {
                this.OnUserMessage(e.Message);
            }
        }

        /// <summary>
        /// Works out every Can and Is flag again from the recording status and the transfer
        /// choices. It is called after session events, busy changes, selection changes and transfer
        /// setting changes.
        /// </summary>
        void UpdateProperties()
        {
            // The status is read before dispatching, so the flags are computed from the status at
            // the moment of the call.
            var _recordState = Session.SignalSource.SignalRecordStatus;
            this.Dispatch(() =>
            {
                var _selected = this.GetSelectedSignalIds().Count;

                // Recording needs an erased record and a selection between one and the limit. With
                // a limit of 4, selecting 0 or 5 signals disables it, and selecting 3 enables it.
                CanRecord = 
                    (_recordState == SignalRecordStatus.Erased) &&
                    (_selected > 0 && _selected <= this.MaximumRecordSignals);
                CanStop = (_recordState == SignalRecordStatus.Recording)||
                    (_recordState == SignalRecordStatus.Playing);
                CanErase = ( _recordState == SignalRecordStatus.Recorded);
                IsErased = (_recordState == SignalRecordStatus.Erased);
                CanDownload = (_recordState == SignalRecordStatus.Recorded);
                CanPlay = (_recordState == SignalRecordStatus.Recorded);
                CanGetSample = IsTransferDivisible;
                CanTransfer = IsTransferReady;
                CanUpdateFirmware = IsUpdateReady;
                CanCancel = (Cancellation != null);

                RecordStatus = _recordState.ToString();
                // Uploads to FirmwareImage, ApplicationStorage, Recording or Flash need an input
                // file. This flag gates SelectFileCommand.
                IsFileNeeded = (this.TransferDirection == DataTransferDirection.Upload) && 
                    ((this.TransferBuffer == DataTransferBuffer.FirmwareImage) ||
                     (this.TransferBuffer == DataTransferBuffer.ApplicationStorage) ||
                     (this.transferBuffer == DataTransferBuffer.Recording) ||
                     (this.transferBuffer == DataTransferBuffer.Flash));
            });
        }

        /// <summary>
        /// True for downloads from Flash or Memory and for uploads to Flash. Its only use is
        /// CanGetSample.
        /// </summary>
        bool IsTransferDivisible
        {
            get
            {
                if (transferDirection== DataTransferDirection.Download)
                {
                    switch (TransferBuffer)
                    {
                        case DataTransferBuffer.Flash:
                        case DataTransferBuffer.Memory:
                            return true;
                    }
                }
                else
                if (TransferBuffer == DataTransferBuffer.Flash)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Busy disables every transfer. Downloads are allowed for every buffer except
        /// FirmwareImage, and a Recording download also needs a Recorded status and record
        /// information. Uploads need input data and allow only ApplicationStorage, FirmwareImage,
        /// Flash, and Recording when erased.
        /// </summary>
        bool IsTransferReady
        {
            get
            {
                if (IsBusy)
                    return false;

                if(TransferDirection==DataTransferDirection.Download)
                {
                    switch(TransferBuffer)
                    {
                        case DataTransferBuffer.FirmwareImage:
                            return false;

                        case DataTransferBuffer.Recording:
                            return (Session.SignalSource.SignalRecordStatus == SignalRecordStatus.Recorded) &&
                                (SignalRecordInformation != null);
                    }

                    return true;
                }
                else
                {
                    if (InputFileData.IsNullOrEmpty())
                        return false;

                    switch (TransferBuffer)
                    {
                        case DataTransferBuffer.ApplicationStorage:
                        case DataTransferBuffer.FirmwareImage:
                        case DataTransferBuffer.Flash:
                            return true;

                        case DataTransferBuffer.Recording:
                            return (Session.SignalSource.SignalRecordStatus == SignalRecordStatus.Erased);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A firmware update can start only when idle and the device reports the Idle update state.
        /// </summary>
        bool IsUpdateReady
        {
            get
            {
                if(IsBusy)
                    return false;

                return (Session.FirmwareUpdate.FirmwareUpdateState == FirmwareUpdateState.Idle);
            }
        }

        /// <summary>
        /// Returns ids in Signals order and is used for both record settings and the selection
        /// count. It is called under signalsLock from the selector handler, and inside Dispatch
        /// from UpdateProperties.
        /// </summary>
        private List<byte> GetSelectedSignalIds()
        {
            var _signals = new List<byte>();

            foreach(var _selector in this.Signals)
                if(_selector.IsSelected)
                    _signals.Add(_selector.Definition.Id);

            return _signals;
        }

        /// <summary>
        /// Returns every known definition, selected or not. CSV uploads match columns against
        /// these.
        /// </summary>
        private List<SignalDefinition> GetSignalDefs()
        {
            var _signals = new List<SignalDefinition>();

            foreach (var _selector in this.Signals)
                _signals.Add(_selector.Definition);

            return _signals;
        }

        /// <summary>
        /// Orders definitions by the recording's signal ids so they line up with the raw data. For
        /// ids [3, 1], the result is the definitions for 3 then 1. Ids with no matching selector
        /// are skipped.
        /// </summary>
        private List<SignalDefinition> GetSignalDefs(ISignalRecordInformation info)
        {
            var _signals = new List<SignalDefinition>();
            foreach(var _id in info.SignalIds)
                foreach(var _selector in Signals)
                    if(_selector.Definition.Id==_id)
                        _signals.Add(_selector.Definition);

            return _signals;
        }

        /// <summary>
        /// IsBusy is set first, so its UpdateProperties disables transfers. Setting Cancellation
        /// then enables CancelCommand.
        /// </summary>
        private void StartBusy()
        {
            this.IsBusy = true;
            Cancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Drops the cancellation source and clears busy. All three progress values are reset so
        /// bars don't keep the last value.
        /// </summary>
        private void StopBusy()
        {
            Cancellation = null;
            IsBusy = false;
            TransferProgress = 0;
            RecordProgress = 0;
            FirmwareUpdateProgress = 0;
        }

        /// <summary>
        /// Each Property wraps a getter on this instance. Setters pass these objects to
        /// Property.Set and CreateCommands passes them to UiCommand, so this must run before both.
        /// </summary>
        void CreateProperties()
        {
            this.CanRecordProperty = Property.Capture(this, () => CanRecord);
            this.CanStopProperty = Property.Capture(this, () => CanStop);
            this.CanEraseProperty = Property.Capture(this, () => CanErase);
            this.IsErasedProperty = Property.Capture(this, () => IsErased);
            this.CanDownloadProperty = Property.Capture(this, () => CanDownload);
            this.CanPlayProperty = Property.Capture(this, () => CanPlay);
            this.CanTransferProperty = Property.Capture(this, () => CanTransfer);
            this.CanUpdateFirmwareProperty = Property.Capture(this, () => CanUpdateFirmware);
            this.CanCancelProperty = Property.Capture(this, () => CanCancel);
            this.IsFileNeededProperty = Property.Capture(this, () => IsFileNeeded);
            this.IsBusyProperty = Property.Capture(this, () => IsBusy);
            this.IsOperationalProperty = Property.Capture(this, () => this.IsOperational);
            this.SignalRecordStatusProperty = Property.Capture(this, () => RecordStatus);
        }

        /// <summary>
        /// Pairs each action with the Property&lt;bool&gt; of its flag and with OnCommandFailed for
        /// errors the command reports. Record, Stop and Play go straight to the device, while Erase
        /// asks for confirmation first.
        /// </summary>
        void CreateCommands()
        {
            this.RecordCommand = new UiCommand(() => DoSignalRecordAction(SignalRecordAction.Record),
                CanRecordProperty, OnCommandFailed);
            
            this.StopCommand = new UiCommand(() => DoSignalRecordAction(SignalRecordAction.Stop), 
                CanStopProperty, OnCommandFailed);
            
            this.EraseCommand = new UiCommand(() => DoSignalRecordActionWithCheck(SignalRecordAction.Erase), 
                CanEraseProperty, OnCommandFailed);
            
            this.PlayCommand = new UiCommand(() => DoSignalRecordAction(SignalRecordAction.Play),
                CanPlayProperty, OnCommandFailed);
            
            this.DownloadCommand = new UiCommand(DownloadRecording, CanDownloadProperty, OnCommandFailed);
            this.SelectFileCommand = new UiCommand(SelectFile, IsFileNeededProperty, OnCommandFailed);
            this.TransferCommand = new UiCommand(Transfer, CanTransferProperty, OnCommandFailed);
            this.FirmwareCommand = new UiCommand(UpdateFirmware, CanUpdateFirmwareProperty, OnCommandFailed);
            this.CancelCommand = new UiCommand(Cancel, CanCancelProperty, OnCommandFailed);
            this.TestCommand = new UiCommand(Test, IsOperationalProperty, OnCommandFailed);

        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Fire(this, propertyName);
        }

        /// <summary>
        /// Command failures go to Diagnostics rather than to a user message.
        /// </summary>
        void OnCommandFailed(Command command, Exception error)
        {
            Diagnostics.Fail(error);
        }

        void OnUserMessage(string message)
        {
            UserMessage.Fire(message);
        }

        void OnProblem(string message)
        {
            Problems.Fire(new Problem() { Message = message });
        }

        void OnProblem(Exception e)
        {
            Problems.Fire(e.ToProblem());
        }

        /// <summary>
        /// Used only for recording downloads. It moves the transfer and record progress together.
        /// </summary>
        void ProgressCallbackDelegate(float value)
        {
            TransferProgress = RecordProgress = value;
        }

        /// <summary>
        /// These update TransferProgress only, for CSV or diagnostic recording uploads, buffer
        /// downloads and buffer uploads. Firmware uploads use FirmwareUpdateProgress instead.
        /// </summary>
        void SignalProgressCallbackDelegate(float value)
        {
            TransferProgress = value;
        }

        void GetProgressCallbackDelegate(float value)
        {
            TransferProgress = value;
        }

        void SetProgressCallbackDelegate(float value)
        {
            TransferProgress = value;
        }

        void FirmwareProgressCallbackDelegate(float value)
        {
            FirmwareUpdateProgress = value;
        }

        /// <summary>
        /// UserMessage carries text for the user. Problems carries device mismatches and errors
        /// from selector handlers and Test.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<string> UserMessage;

        public event Action<IProblem> Problems;

    }

}
