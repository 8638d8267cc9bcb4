/*
 * Once a day, reads new entries from the Windows Application event log and forwards selected ones
 * as telemetry events. Start runs a first pass at once on a background task, then enables a
 * 24-hour repeating timer. Each pass reads the last run time from a small JSON file, defaulting to
 * one day ago. It then runs a crash query and a context-menu query from that time, and saves the
 * current UTC time as the start of the next window. Most events go to the injected
 * ITelemetryLogger, while page-view events go to the separate ApplicationInsightsLogger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Models;

namespace SelvaLin.Client.Service.Services
{
    public class PostEventViewService
    {
        #region Field

        private readonly ILogger<PostEventViewService> _logger;

        private readonly ITelemetryLogger _telemetryLogger;

        private readonly ApplicationInsightsLogger addinTelemetryLogger;

        /// <summary>
        /// Holds the serialized EventViewInfo whose DateTime marks where the next pass starts
        /// reading.
        /// </summary>
        private readonly string eventViewerPath = Path.Combine(CommonExtension.GetCommonConfigPath(), "eventViewer");

        private System.Timers.Timer _timer;

        /// <summary>
        /// Sent as the origin value on the button-click and page-view events.
        /// </summary>
        private readonly string origin = "WindowsContextMenu";

        #endregion

        #region Constructor

        public PostEventViewService(ILogger<PostEventViewService> logger, ITelemetryLogger telemetryLogger, ApplicationInsightsLogger applicationInsightsLogger)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(_telemetryLogger));
            this.addinTelemetryLogger = applicationInsightsLogger ?? throw new ArgumentNullException(nameof(addinTelemetryLogger));
        }

        #endregion

        #region Method

        public void Start()
        {
            _logger.LogInformation("[PostEventViewService:Start] PostEventViewService is running.");
            // One day is 86,400,000 milliseconds; the timer is not enabled until the background
            // task below has finished its first pass.
            _timer = new System.Timers.Timer(TimeSpan.FromDays(1).TotalMilliseconds);

            Task.Run(() =>
            {
                // The first pass runs before Elapsed is attached and the timer enabled, so the
                // next pass comes one full day after that first pass completes.
                OnTimedEvent(null, null);
                _timer.Elapsed += OnTimedEvent;
                _timer.AutoReset = true;
                _timer.Enabled = true;
            });
        }

        private void PostEventViewLog()
        {
            _logger.LogInformation("Start to PostEventViewLog");

            try
            {
                var currentTime = DateTime.UtcNow;
                // Default window when no saved time exists: the 24 hours before now.
                var lastTime = currentTime.AddDays(-1);
                if (File.Exists(eventViewerPath))
                {
                    try
                    {
                        // Any read or parse failure leaves the one-day default in place rather
                        // than stopping the pass.
                        lastTime = JsonConvert.DeserializeObject<EventViewInfo>(File.ReadAllText(eventViewerPath)).DateTime;
                    }
                    catch
                    {
                        _logger.LogError("Fail to read eventViewInfo from " + eventViewerPath);
                    }
                }

                // Each query is written so that it throws on failure; in that case the outer catch
                // skips saving the timestamp, and the same window is read again next time.
                GetCrashLogs(lastTime);

                GetRightClickLogs(lastTime);

                // The time captured before the queries is saved, not the finish time, so events
                // logged while the queries run fall inside the next window.
                var eventViewInfo = new EventViewInfo() { DateTime = currentTime };
                FileHelper.WriteAllText(eventViewerPath, JsonConvert.SerializeObject(eventViewInfo));
            }
            catch (Exception ex)
            {
                _logger.LogError($"Fail to read EventView log, ex:{ex}");
                _logger.LogError(ex, "Fail to read EventView log");
            }
        }

        private void GetCrashLogs(DateTime lastTime)
        {
            // The XPath selects Critical (1) and Error (2) entries from five named providers
            // created at or after lastTime. The time is written in round-trip "o" format, and &gt;
            // is the XML-escaped greater-than sign.
            var queryString = string.Format("<QueryList><Query Id=\"0\" Path=\"Application\"><Select Path=\"Application\">*[System[" +
            "Provider[@Name='Microsoft Office 16' or @Name='VSTO 4.0' or @Name='Microsoft SelvaLin Service' or " +
            "@Name='.NET Runtime' or @Name='Application Error'] and (Level=1  or Level=2) and TimeCreated[@SystemTime&gt;='{0:o}']]]" +
                        "</Select></Query></QueryList>", lastTime);
            var queryEvent = new EventLogQuery("Application", PathType.LogName, queryString);

            using (var eventView = new EventLogReader(queryEvent))
            {
                for (var record = eventView.ReadEvent(); record != null; record = eventView.ReadEvent())
                {
                    // Each EventRecord is disposable and is released as soon as it has been
                    // handled.
                    using (record)
                    {
                        var message = record.FormatDescription();
                        // The XPath has already filtered by provider. Here, entries from two
                        // providers are always kept and entries from the third are kept as well.
                        // The .NET Runtime and Application Error entries are kept only when their
                        // message names one of the three executables checked by
                        // IsNeedCollectErrorEvent.
                        if (string.Compare(record.ProviderName, "Microsoft Office 16", true) == 0 || string.Compare(record.ProviderName, "VSTO 4.0", true) == 0 ||
                        (string.Compare(record.ProviderName, ".NET Runtime", true) == 0 && IsNeedCollectErrorEvent(message)) ||
                        (string.Compare(record.ProviderName, "Application Error", true) == 0 && IsNeedCollectErrorEvent(message)) ||
                        string.Compare(record.ProviderName, "Microsoft SelvaLin Service", true) == 0)
                        {
                            _telemetryLogger.LogEvent("OP_EventView_Crash_Collect", new Dictionary<string, string>()
                            {
                                { "Source", record.ProviderName },
                                { "TimeCreated", record.TimeCreated.ToString() },
                                { "LevelName", record.LevelDisplayName },
                                { "Message", message },
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Values parsed from an event message map to these members by declaration order, 0 through
        /// 4.
        /// </summary>
        private enum OpType
        {
            PowerPoint,

            Word,

            Excel,

            Split,

            Combine
        }

        private void GetRightClickLogs(DateTime lastTime)
        {
            // Selects event IDs 0 and 1000 at any level since lastTime. Records are then sorted by
            // provider below: one provider gets the context-menu handling, and Application Error
            // entries get their own check.
            var queryString = string.Format("<QueryList><Query Id=\"0\" Path=\"Application\"><Select " +
                "Path=\"Application\">*[System[(EventID=0 or EventID=1000)" +
                        " and TimeCreated[@SystemTime&gt;='{0:o}']]]</Select></Query></QueryList>", lastTime);
            var queryEvent = new EventLogQuery(
                "Application",
                PathType.LogName,
                queryString);
            using (var eventView = new EventLogReader(queryEvent))
            {
                for (var record = eventView.ReadEvent(); record != null; record = eventView.ReadEvent())
                {
                    using (record)
                    {
                        // The message and level are taken from the record XML: the first Data
                        // element text and the System Level element.
                        if (string.Compare(record.ProviderName, "PDFShellExt", true) == 0)
                        {
                            var eventXml = record.ToXml();
                            var xmlDocument = new XmlDocument();
                            xmlDocument.LoadXml(eventXml);
                            var textContent = xmlDocument.GetElementsByTagName("Data")[0].InnerText;
                            var levelContent = xmlDocument.GetElementsByTagName("Level")[0].InnerText;
                            var level = 0;
                            var findLevelFlag = int.TryParse(levelContent, out level);
                            // A Level that is not an integer skips the record entirely.
                            if (!findLevelFlag)
                                continue;

                            // Records at level 4 are sorted into click, page-view or other events
                            // by their message. Level 2 records become error events, and any other
                            // level sends nothing.
                            if (level == 4) // Info Message
                            {
                                if (textContent.Contains("command invoke"))
                                {
                                    // Example: a message ending "command invoke: 2" splits into a
                                    // second part " 2", which trims to "2" and maps to Word. Only
                                    // the part after the first colon is used.
                                    var splitResult = textContent.Split(':');
                                    if (splitResult.Length <= 1)
                                        continue;
                                    var opContent = splitResult[1].Trim();
                                    var typeFlag = int.TryParse(opContent, out var opValue);
                                    // Accepts 0 to 4 only, matching the five OpType members, so
                                    // the cast below always lands on a named value.
                                    if (!typeFlag || opValue >= 5 || opValue < 0)
                                        continue;

                                    var eventType = (OpType)opValue;
                                    _telemetryLogger.LogEvent("OP_PDF_Button_Click", new Dictionary<string, string>
                                    {
                            { "origin", origin },
                                            { "Type", eventType.ToString() },
                            { "TimeCreated", record.TimeCreated.ToString() },
                            { "LevelName", level.ToString() },
                            { "Message", textContent }
                                    });
                                }
                                else if (textContent.Equals("PDFVerb Show up correctlty"))
                                {
                                    // Sent through the separate ApplicationInsightsLogger, unlike
                                    // the other events in this method.
                                    addinTelemetryLogger.LogEvent("OP_PDF_Page_View", new Dictionary<string, string>
                            {
                                { "origin", origin },
                                { "TimeCreated", record.TimeCreated.ToString() },
                                { "LevelName", level.ToString() },
                                { "Message", textContent }
                            });
                                }
                                else
                                {
                                    _telemetryLogger.LogEvent("OP_EventView_ContextMenu_OtherLogs", new Dictionary<string, string>
                            {
                                    { "TimeCreated", record.TimeCreated.ToString() },
                                    { "LevelName", level.ToString() },
                                    { "Message", textContent }
                            });
                                }
                            }
                            else if (level == 2) // Error Message
                            {
                                _telemetryLogger.LogEvent("OP_EventView_ContextMenu_Error", new Dictionary<string, string>
                                {
                                    { "TimeCreated", record.TimeCreated.ToString() },
                                    { "LevelName", level.ToString() },
                                    { "Message", textContent }
                                });
                            }
                        }

                        // Checked separately from the block above, for Application Error records
                        // returned by this query. Only crashes whose message names one specific
                        // faulting application are reported.
                        if (string.Compare(record.ProviderName, "Application Error", true) == 0)
                        {
                            var message = record.FormatDescription();
                            if (message != null && message.Contains("Faulting application name: Everything.exe"))
                            {
                                _telemetryLogger.LogEvent("OP_EventView_Application_Error", new Dictionary<string, string>()
                                {
                                    { "TimeCreated", record.TimeCreated.ToString() },
                                    { "Message", message }
                                });
                            }
                        }
                    }
                }

                // Both loggers are flushed once per pass, after all records are read; an exception
                // while reading skips the flush.
                addinTelemetryLogger.Flush();
                _telemetryLogger.Flush();
            }
        }

        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            PostEventViewLog();
        }

        /// <summary>
        /// Returns false for a null message. Contains is case-sensitive, so the executable names
        /// must appear in this exact case.
        /// </summary>
        private bool IsNeedCollectErrorEvent(string message)
        {
            return message != null && (message.Contains("EXCEL.EXE") || message.Contains("POWERPNT.EXE") || message.Contains("WINWORD.EXE"));
        }
        #endregion
    }
}
