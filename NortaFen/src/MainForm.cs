/*
 * Holds part of the main window class: constants for health checks, reconnect delays and log
 * limits, the window's controls and connection state fields, and two static GDI+ helpers.
 * RoundedRect builds an outline path with rounded corners, and DrawButtonIcon draws small vector
 * glyphs with a pen in a given colour. Neither helper reads or changes instance state, so both can
 * be called from any paint handler that supplies its own Graphics and bounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SystemTimer = System.Timers.Timer;
using SystemTimers = System.Timers;

namespace NortaFen
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Selects which glyph DrawButtonIcon draws; None matches no branch there, so nothing is
        /// drawn.
        /// </summary>
        enum ButtonIcon
        {
            None,
            Power,
            Help,
            Add,
            Process,
            Trash,
            Logout
        }

        /// <summary>
        /// In milliseconds, 120000 is two minutes between health checks.
        /// </summary>
        const int HealthCheckIntervalMs = 120000;
        const int HealthMaxFailures = 3;
        /// <summary>
        /// The reconnect delays in milliseconds are 15 s at first, 5 min at most, and 15 min for
        /// the cooldown.
        /// </summary>
        const int ReconnectInitialDelayMs = 15000;
        const int ReconnectMaxDelayMs = 300000;
        const int ReconnectCooldownDelayMs = 900000;
        const int CorporateGatewayCheckIntervalMs = 15000;
        /// <summary>
        /// This is the standard Windows Run key, whose values name programs that are launched at
        /// user logon.
        /// </summary>
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValueName = "evleVex";
        const string BuiltInJumpRelayPrivateKey = "<JUMP_RELAY_PRIVATE_KEY>";
        const int MaxPendingLogLines = 5000;
        const int MaxVisibleLogChars = 400000;
        /// <summary>
        /// The retained size is 100000 characters below the visible cap.
        /// </summary>
        const int RetainedLogChars = 300000;
        const int MaxDirectErrorGroupLines = 1000;
        const int DirectErrorAggregateWindowMs = 3000;
        const int DirectErrorAggregateIdleMs = 1200;

        readonly string baseDir;
        readonly Label status;
        readonly Label endpoint;
        readonly ModernButton toggle;
        readonly RichTextBox log;
        Font logBoldFont;
        readonly List<AccentCheckBox> presetChecks;
        readonly TextBox domainList;
        readonly ListBox appList;
        readonly NotifyIcon tray;
        readonly ToolStripMenuItem trayToggle;
        readonly CoreJob coreJob;
        readonly PersistentCoreClient persistentCore;
        readonly Icon appIcon;
        readonly string appVersion;
        readonly ComboBox logLevelCombo;
        readonly ModernButton logClearButton;
        readonly ModernButton logCopyButton;
        readonly ModernButton logSelfTestButton;
        readonly AccentCheckBox chkAutoStart;
        readonly AccentCheckBox chkAutoConnect;
        readonly AccentCheckBox chkAutoReconnect;
        readonly AccentCheckBox chkKillConflicts;
        readonly ComboBox masqCombo;
        readonly List<string> transportOptionIds;
        readonly TextBox excludeCidrsBox;
        readonly Label accountStatusLabel;
        readonly TextBox accountEmailBox;
        readonly ModernButton accountEmailButton;
        readonly ModernButton accountLogoutButton;
        TableLayoutPanel accountLayout;
        Label accountEmailLabel;
        Panel accountEmailRow;
        readonly object logQueueSync = new object();
        readonly Queue<UiLogEntry> pendingLogLines = new Queue<UiLogEntry>();
        readonly System.Windows.Forms.Timer logFlushTimer;
        readonly System.Windows.Forms.Timer coreStatusTimer;
        readonly System.Windows.Forms.Timer coreActivityTimer;
        readonly System.Windows.Forms.Timer domainApplyTimer;
        bool helperDomainsSupported;
        bool helperDomainsNoticeShown;
        bool helperDomainsUnsupportedWarned;
        bool liveDomainsSession;
        int helperSrsPort;
        string lastPushedDomainsKey = "\n";
        List<string> lastPushedDomains = new List<string>();
        string lastDomainsPushError = "";
        List<string> builtBaseDomains = new List<string>();
        List<string> builtCustomDomains = new List<string>();
        readonly ToolTip uiToolTip;
        readonly List<string> lastProbeFailures = new List<string>();
        readonly List<string> lastAdvisoryNotes = new List<string>();
        readonly List<string> activityProxyDomains = new List<string>();
        readonly Dictionary<string, DateTime> recentCoreActivity = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        long coreActivityOffset;
        string coreActivityPartial = "";
        string lastLoggedEgress;
        bool lastPersistentCoreRunning;
        bool coreStatusProbeInProgress;
        int droppedLogLines;
        DirectErrorAggregate directErrorAggregate;
        string lastDirectErrorGroupText;
        bool buildingSettingsUi;
        string controlPlaneHost = "";
        string physicalEgressInterface = "";
        Icon trayStatusIcon;
        Process core;
        Profile profile;
        Settings settings;
        bool isExiting;
        bool stoppingCore;
        bool manualDisconnect;
        bool autoReconnecting;
        bool connectInProgress;
        int connectionGeneration;
        string lastProfileKey;
        CancellationTokenSource healthCts;
        string profileSource = "";
        string coreConfigPath;
        string sessionVideoTransportOverrideId;
        string sessionWebTransportOverrideId;
        bool sessionForceRealityTransport;
        bool sessionUseJumpRelay;
        readonly object settingsWriteLock = new object();
        bool selfTestInProgress;
        bool corporateGatewayMode;
        ManagedGatewayDescriptor activeManagedGateway;
        DateTime nextCorporateGatewayDiscoveryUtc = DateTime.MinValue;
        string lastSelfTestReport;
        string deviceUid;
        DeviceSession deviceSession;
        Bootstrap activeBootstrap;
        CancellationTokenSource authCts;
        bool inventorySentThisRun;
        readonly HashSet<string> reportedConflictKeys = new HashSet<string>(StringComparer.Ordinal);
        string resolvedJumpRelayServer;
        bool jumpRelayServerResolved;

        /// <summary>
        /// Returns a new GraphicsPath, which the caller must dispose. The corner diameter is twice
        /// the radius, capped at the rectangle's shorter side and raised to at least 2. For
        /// example, radius 8 on a 100x30 rectangle gives min(16, 30) = 16. Radius 0 gives max(2, 0)
        /// = 2, which falls back to a plain rectangle.
        /// </summary>
        static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
            // A diameter of 2 or less means the arcs would be too small to matter, and a zero or
            // negative radius would give invalid arc bounds.
            if (diameter <= 2)
            {
                path.AddRectangle(rect);
                return path;
            }
            // The one arc rectangle is moved corner by corner, so the order of the X and Y edits
            // matters. The corners go top-left, top-right, bottom-right and bottom-left, which
            // traces the outline clockwise.
            var arc = new Rectangle(rect.Location, new Size(diameter, diameter));
            // GraphicsPath joins each arc to the next with a straight line, which forms the four
            // flat edges.
            path.AddArc(arc, 180f, 90f);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = rect.Left;
            path.AddArc(arc, 90f, 90f);
            // Closing the figure adds the last left edge, from the bottom-left arc back to the
            // start.
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Draws one glyph inside rect with a 2-pixel round-capped pen. The coordinates are offsets
        /// tuned to a small square icon area. SmoothingMode is set on the caller's Graphics and
        /// stays set after return.
        /// </summary>
        static void DrawButtonIcon(Graphics graphics, Rectangle rect, ButtonIcon icon, Color color)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                int centerX = rect.Left + rect.Width / 2;
                int centerY = rect.Top + rect.Height / 2;
                if (icon == ButtonIcon.Power)
                {
                    // The arc starts at -55 degrees and sweeps 290, which leaves a 70-degree gap
                    // from 235 to 305, centred on 270. On screen, where y points down, that is the
                    // top. The box is shifted down 3 pixels so the stem fits above it.
                    graphics.DrawArc(pen, rect.Left + 2, rect.Top + 3, rect.Width - 4, rect.Height - 4, -55, 290);
                    // The stem runs from just under the top edge to the centre, through the gap in
                    // the arc.
                    graphics.DrawLine(pen, centerX, rect.Top + 1, centerX, centerY);
                }
                else if (icon == ButtonIcon.Help)
                {
                    // Width and height are reduced by 3 so the 2-pixel stroke stays inside rect.
                    graphics.DrawEllipse(pen, rect.Left + 1, rect.Top + 1, rect.Width - 3, rect.Height - 3);
                    // A font is created and disposed on each call, so nothing is cached between
                    // paints.
                    using (var font = new Font("Segoe UI Semibold", 9f))
                    {
                        TextRenderer.DrawText(graphics, "?", font, rect, color,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }
                else if (icon == ButtonIcon.Add)
                {
                    // These two strokes form a plus sign, inset by 2 pixels at the start and 3 at
                    // the end.
                    graphics.DrawLine(pen, centerX, rect.Top + 2, centerX, rect.Bottom - 3);
                    graphics.DrawLine(pen, rect.Left + 2, centerY, rect.Right - 3, centerY);
                }
                else if (icon == ButtonIcon.Process)
                {
                    // This draws a ring, a 4-pixel hub and four short spokes that run from each
                    // edge of rect 5 pixels inward toward the ring.
                    graphics.DrawEllipse(pen, rect.Left + 3, rect.Top + 3, rect.Width - 7, rect.Height - 7);
                    graphics.DrawEllipse(pen, centerX - 2, centerY - 2, 4, 4);
                    graphics.DrawLine(pen, centerX, rect.Top, centerX, rect.Top + 5);
                    graphics.DrawLine(pen, centerX, rect.Bottom - 5, centerX, rect.Bottom);
                    graphics.DrawLine(pen, rect.Left, centerY, rect.Left + 5, centerY);
                    graphics.DrawLine(pen, rect.Right - 5, centerY, rect.Right, centerY);
                }
                else if (icon == ButtonIcon.Trash)
                {
                    // The body is an inset rectangle below a wide lid line, with a narrower handle
                    // line above it. The two vertical slats sit inside the body.
                    graphics.DrawRectangle(pen, rect.Left + 4, rect.Top + 6, rect.Width - 9, rect.Height - 8);
                    graphics.DrawLine(pen, rect.Left + 2, rect.Top + 5, rect.Right - 3, rect.Top + 5);
                    graphics.DrawLine(pen, rect.Left + 7, rect.Top + 2, rect.Right - 8, rect.Top + 2);
                    graphics.DrawLine(pen, rect.Left + 8, rect.Top + 9, rect.Left + 8, rect.Bottom - 4);
                    graphics.DrawLine(pen, rect.Right - 9, rect.Top + 9, rect.Right - 9, rect.Bottom - 4);
                }
                else if (icon == ButtonIcon.Logout)
                {
                    // The left bracket is a vertical bar with top and bottom arms 7 pixels long,
                    // leaving it open to the right. Past it, a horizontal shaft ends in two
                    // 4-pixel barbs that point right.
                    graphics.DrawLine(pen, rect.Left + 3, rect.Top + 3, rect.Left + 3, rect.Bottom - 3);
                    graphics.DrawLine(pen, rect.Left + 3, rect.Top + 3, rect.Left + 10, rect.Top + 3);
                    graphics.DrawLine(pen, rect.Left + 3, rect.Bottom - 3, rect.Left + 10, rect.Bottom - 3);
                    graphics.DrawLine(pen, rect.Left + 8, centerY, rect.Right - 2, centerY);
                    graphics.DrawLine(pen, rect.Right - 6, centerY - 4, rect.Right - 2, centerY);
                    graphics.DrawLine(pen, rect.Right - 6, centerY + 4, rect.Right - 2, centerY);
                }
            }
        }
    }
}
