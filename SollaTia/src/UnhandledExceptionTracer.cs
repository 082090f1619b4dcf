using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace SollaTia
{
    using System.ComponentModel;
    using static SollaTia.Logger.CommonLoggers;
    using WireSock.Core.Sentry;

    /// <summary>
    /// Routes process-wide, dispatcher and unobserved-task exceptions to the log; a fixed list of
    /// known WPF, font, pipe and timer failures is logged as a warning and suppressed, everything
    /// else is logged as an error.
    /// </summary>
    internal class UnhandledExceptionTracer
    {
        /// <summary>
        /// Verifies that the exception message belongs to a closed or torn-down named pipe.
        /// These exceptions can safely be suppressed in the UI:
        /// the service is already disconnected and restarted - no recovery is required.
        /// </summary>
        /// <param name="message">Exception text.</param>
        /// <returns><see langword="true"/> if the message relates to `NamedPipeClientStream` disconnection.</returns>
        private static bool IsPipeException(String message)
        {
            // A null or empty message never counts as a pipe failure, so such an IOException falls
            // through to the later checks.
            if (string.IsNullOrEmpty(message)) return false;
            // Plain substring tests against the exception text; a message in another UI language
            // will not match and the exception is not suppressed here.
            return message.Contains("Pipe is broken", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Pipe is not connected", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Pipe has been ended", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Pipe name", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("pipe was closed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines whether the Win32 exception corresponds to a Windows GDI/USER handle quota limit.
        /// <para>
        /// Error 1816: “Not enough quota is available to process this command.”
        /// The system has exhausted its GDI or USER object quota (10 000 per process).
        /// The window interface is already unavailable; recovery is impossible.
        /// </para>
        /// </summary>
        private static bool IsQuotaException(Win32Exception win32Ex) =>
            win32Ex.NativeErrorCode == 1816; // ERROR_NOT_ENOUGH_QUOTA

        /// <summary>
        /// Determines whether an exception originates from the WPF window message loop (WPF HWND pump).
        /// Relevant stack frames: HwndTarget.UpdateWindowSettings, HwndSource.HwndTargetFilterMessage.
        /// Such exceptions appear when an external call (P/Invoke) fails during a message callback.
        /// </summary>
        private static bool IsWpfWindowMessageWin32Exception(Exception ex)
        {
            // Only a Win32Exception qualifies; any other type with the same frames returns false.
            if (ex is Win32Exception)
            {
                // StackTrace is null for an exception that was never thrown, so an empty string
                // stands in and nothing matches.
                var frames = ex.StackTrace ?? string.Empty;
                if (frames.Contains("HwndTarget.UpdateWindowSettings",  StringComparison.Ordinal) ||
                    frames.Contains("HwndTarget.UpdateWindowPos",       StringComparison.Ordinal) ||
                    frames.Contains("HwndTarget.HandleMessage",         StringComparison.Ordinal) ||
                    frames.Contains("HwndSource.HwndTargetFilterMessage", StringComparison.Ordinal) ||
                    frames.Contains("HwndWrapper.WndProc",              StringComparison.Ordinal) ||
                    frames.Contains("HwndSubclass.SubclassWndProc",     StringComparison.Ordinal) ||
                    frames.Contains("Window.TransformWorkAreaScreenArea", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether a FileNotFoundException stems from <c>XAMLMarkupExtensions</c>,
        /// thrown inside <c>LocalizeDictionary.Finalize()</c> when the DLL has already been unloaded.
        /// </summary>
        private static bool IsLocalizeDictionaryFinalizerException(Exception ex)
        {
            // The pattern binds fnf so FileName, which the base Exception lacks, can be read.
            if (ex is not FileNotFoundException fnf) return false;

            var fileName = fnf.FileName ?? string.Empty;
            var stackTrace = fnf.StackTrace ?? string.Empty;

            // Both groups must match: something tied to the localization library and a finalizer
            // frame. A missing-file error outside finalization is not suppressed here.
            return (fileName.Contains("XAMLMarkupExtensions", StringComparison.OrdinalIgnoreCase) ||
                    stackTrace.Contains("LocalizeDictionary", StringComparison.Ordinal) ||
                    stackTrace.Contains("XAMLMarkupExtensions", StringComparison.Ordinal)) &&
                   (stackTrace.Contains("GC.RunFinalizers", StringComparison.Ordinal) ||
                    stackTrace.Contains("LocalizeDictionary.Finalize", StringComparison.Ordinal) ||
                    stackTrace.Contains(".Finalize()", StringComparison.Ordinal));
        }

        /// <summary>
        /// Determines whether a XamlParseException is caused by a missing
        /// XAMLMarkupExtensions.dll failing to load.
        /// </summary>
        private static bool IsXamlMarkupExtensionsLoadingException(Exception ex)
        {
            // Only a XamlParseException whose direct InnerException is the FileNotFoundException
            // qualifies; deeper nesting is not searched.
            if (ex is not System.Windows.Markup.XamlParseException xpe) return false;
            if (xpe.InnerException is not FileNotFoundException fnf) return false;

            var fileName = fnf.FileName ?? string.Empty;
            var stackTrace = fnf.StackTrace ?? string.Empty;

            // Either the file name or the inner stack trace is enough; unlike the finalizer check,
            // no finalizer frame is required.
            return fileName.Contains("XAMLMarkupExtensions", StringComparison.OrdinalIgnoreCase) ||
                   stackTrace.Contains("XAMLMarkupExtensions", StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether a FileNotFoundException is thrown inside WPF's native DWrite font infrastructure —
        /// <c>GlyphTypeface</c>, <c>TextFormatterImp</c>, or <c>Font.GetFontFace</c>.
        /// <para>
        /// This occurs when WPF attempts to load a <c>.ttf</c> / <c>.otf</c> file that:
        /// (a) is missing entirely;
        /// (b) is blocked by Windows SmartScreen / Mark-of-the-Web; or
        /// (c) has not finished copying to the output directory at startup.
        /// </para>
        /// <para>
        /// The exception propagates through the WPF dispatcher and normally terminates the application.
        /// Suppressing it here lets the user continue.
        /// </para>
        /// </summary>
        private static bool IsWpfFontFileNotFoundException(Exception ex)
        {
            // Only a FileNotFoundException thrown directly is considered here.
            if (ex is not FileNotFoundException fnf) return false;

            // The frame names are matched ordinally and case-sensitively against the stack text.
            var stackTrace = fnf.StackTrace ?? string.Empty;

            // WPF native-font stack frames from the WPF framework assemblies.
            return stackTrace.Contains("GlyphTypeface",    StringComparison.Ordinal) ||
                   stackTrace.Contains("TextFormatterImp", StringComparison.Ordinal) ||
                   stackTrace.Contains("Font.GetFontFace", StringComparison.Ordinal) ||
                   stackTrace.Contains("FontFace", StringComparison.Ordinal) ||
                   stackTrace.Contains("ConvertHresultToException", StringComparison.Ordinal);
        }

        /// <summary>
        /// WPF DWrite / GlyphTypeface / RenderData races during early font loading (e.g. Vazirmatn).
        /// <para>
        /// A <see cref="NullReferenceException"/>, directly or wrapped in a <see cref="TargetInvocationException"/>,
        /// raised from <c>GlyphTypeface</c>, <c>FontFaceLayoutInfo</c>, <c>Typeface.GetHashCode</c> or
        /// <c>SimpleTextLine.Create</c> while the native font subsystem is not ready yet.
        /// </para>
        /// </summary>
        private static bool IsWpfFontNullReferenceException(Exception ex)
        {
            // Unwraps exactly one TargetInvocationException level; a reflection wrapper around
            // another wrapper is not unwrapped further.
            var inner = ex is TargetInvocationException tie ? tie.InnerException : ex;
            // If the wrapper had no inner exception, inner is null and this test returns false.
            if (inner is not NullReferenceException) return false;

            // The frames come from the unwrapped exception, not the wrapper, because the wrapper's
            // stack shows only the invoke site.
            var stackTrace = inner.StackTrace ?? string.Empty;

            // "FontFace" also matches any frame containing "FontFaceLayoutInfo", so that earlier
            // test is covered by this one.
            return stackTrace.Contains("GlyphTypeface", StringComparison.Ordinal) ||
                   stackTrace.Contains("FontFaceLayoutInfo", StringComparison.Ordinal) ||
                   stackTrace.Contains("FontFace", StringComparison.Ordinal) ||
                   stackTrace.Contains("IntMap.TryGetValue", StringComparison.Ordinal) ||
                   stackTrace.Contains("Typeface.GetHashCode", StringComparison.Ordinal) ||
                   stackTrace.Contains("SimpleTextLine.Create", StringComparison.Ordinal);
        }

        /// <summary>
        /// Native WPF/MIL <see cref="OutOfMemoryException"/> during HWND sizing, VisualTarget.Flush, or window creation.
        /// <see cref="IsWpfFontNullReferenceException"/> handles font NRE; this filter covers the same race without a font stack frame
        /// (empty message, <c>HwndTarget.UpdateWindowSettings</c> / <c>HandleMessage</c> on the UI thread).
        /// </summary>
        private static bool IsWpfRenderingOutOfMemoryException(Exception ex)
        {
            // Shares the OutOfMemoryException type with the thread-pool check; the two are told
            // apart only by stack frames, and the dispatcher handler tests this one first.
            if (ex is not OutOfMemoryException) return false;

            var stackTrace = ex.StackTrace ?? string.Empty;

            // WPF native rendering stack on OOM / torn HWND transforms (no fonts in the trace).
            return stackTrace.Contains("HwndTarget.UpdateWindowSettings", StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndTarget.OnShowWindow", StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndTarget.HandleMessage", StringComparison.Ordinal) ||
                   stackTrace.Contains("Channel.SyncFlush", StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndSource.HwndTargetFilterMessage", StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndSubclass.SubclassWndProc", StringComparison.Ordinal);
        }

        /// <summary>
        /// Thread pool worker creation failed (<see cref="OutOfMemoryException"/> from corrupt thread state),
        /// commonly after timer storms — starting/stopping many 1ms timers plus status polling.
        /// Suppress thread pool OOM (corrupt Thread.Current after commit-limit / signal frame).
        /// <para>
        /// Stacks like <c>AmILoggedInIntervalJob</c> + <c>NotifierLoggerService.LogDevInfo</c> +
        /// <c>SegoeIconAnimationModule.UpdateAnimationFrame</c> + <c>WorkerThread.CreateWorkerThread</c>
        /// mean the runtime could not allocate a worker while the UI thread was active with leaked timers.
        /// This is not on the pipe-reconnect permission path; suppress so the app stays up.
        /// </para>
        /// </summary>
        private static bool IsThreadPoolOutOfMemoryException(Exception ex)
        {
            // This check runs after the rendering OOM check, so an OOM carrying both frame sets is
            // logged as a rendering failure.
            if (ex is not OutOfMemoryException) return false;

            var stackTrace = ex.StackTrace ?? string.Empty;

            // Any one of these runtime thread-creation frames is enough; no application frame is
            // required.
            return stackTrace.Contains("WorkerThread.CreateWorkerThread", StringComparison.Ordinal) ||
                   stackTrace.Contains("ThreadPool.RequestWorkerThread", StringComparison.Ordinal) ||
                   stackTrace.Contains("Thread.StartInternal", StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether an <see cref="ArgumentOutOfRangeException"/> is caused by a
        /// <see cref="DispatcherTimer"/> being assigned an interval that is too large.
        /// <para>
        /// Occurs in WPF's <c>MediaContext.ScheduleNextRenderOp</c> when computing the next
        /// render delay from <c>MaxValue</c> or another oversized copy deadline.
        /// </para>
        /// </summary>
        private static bool IsDispatcherTimerIntervalTooLargeException(Exception ex)
        {
            // Both frames below must be present, so a bad interval set anywhere else still
            // surfaces as an error.
            if (ex is not ArgumentOutOfRangeException) return false;

            var stackTrace = ex.StackTrace ?? string.Empty;

            return stackTrace.Contains("DispatcherTimer.set_Interval", StringComparison.Ordinal) &&
                   stackTrace.Contains("MediaContext.ScheduleNextRenderOp", StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether an exception is a benign overlapped I/O disposal race inside
        /// <c>ThreadPoolBoundHandleOverlapped</c> (NamedPipe / PipeStream stack).
        /// <para>
        /// Observed during elevated UAC relaunch teardown: overlapped receive/send callbacks can run after
        /// <c>NamedPipeServerStream.Dispose</c> has already released native overlapped or handle resources.
        /// </para>
        /// </summary>
        private static bool IsNativeOverlappedDisposalException(Exception ex)
        {
            // Both the message and the stack must point at overlapped I/O before anything is
            // suppressed.
            if (ex is not InvalidOperationException) return false;

            // Message is read without a null guard, unlike StackTrace.
            var message = ex.Message;
            var stackTrace = ex.StackTrace ?? string.Empty;

            var mentionsOverlapped = message.Contains("overlapped", StringComparison.OrdinalIgnoreCase) ||
                                     message.Contains("NativeOverlapped", StringComparison.Ordinal);
            // Exits early so the stack text is searched only when the message already matches.
            if (!mentionsOverlapped) return false;

            return stackTrace.Contains("ThreadPoolBoundHandleOverlapped", StringComparison.Ordinal);
        }

        /// <summary>
        /// Benign timer/detail refresh race: <see cref="System.Threading.CancellationTokenSource"/> disposed while
        /// <see cref="System.Threading.Timer"/> still fires <c>ExecuteCallbackHandlers</c>.
        /// </summary>
        private static bool IsCancellationTokenSourceNullReferenceException(Exception ex) =>
            ex is NullReferenceException &&
            (ex.StackTrace ?? string.Empty).Contains("CancellationTokenSource.ExecuteCallbackHandlers", StringComparison.Ordinal);

        /// <summary>
        /// A NullReferenceException during popup or layout work is suppressed only when some
        /// exception in its InnerException chain is a FileNotFoundException from font loading.
        /// </summary>
        private static bool IsFontLoadingPopupException(Exception ex)
        {
            // The outer exception must itself be a NullReferenceException; a FileNotFoundException
            // at the top is handled by the font check instead.
            if (ex is not NullReferenceException) return false;

            var stackTrace = ex.StackTrace ?? string.Empty;
            // Any one of the three layout frames is enough to go on to the inner-chain walk.
            if (!stackTrace.Contains("Popup.OnWindowResize", StringComparison.Ordinal) &&
                !stackTrace.Contains("Popup.UpdatePosition", StringComparison.Ordinal) &&
                !stackTrace.Contains("LayoutManager.UpdateLayout", StringComparison.Ordinal))
                return false;

            // Check inner exception for FontFile-related failures
            var inner = ex.InnerException;
            // Walks the whole InnerException chain, not just the first level, and stops at the
            // first matching font failure.
            while (inner != null)
            {
                if (inner is FileNotFoundException fnf)
                {
                    var fnfStack = fnf.StackTrace ?? string.Empty;
                    if (fnfStack.Contains("Font.GetFontFace", StringComparison.Ordinal) ||
                        fnfStack.Contains("Font.AddFontFaceToCache", StringComparison.Ordinal) ||
                        fnfStack.Contains("GlyphTypeface.GetGlyphMetricsOptimized", StringComparison.Ordinal))
                        return true;
                }
                inner = inner.InnerException;
            }

            // A layout NullReferenceException with no matching font cause in its chain is not
            // suppressed.
            return false;
        }

        /// <summary>
        /// Preview / DWM edge invalidation during cross-thread theme callbacks:
        /// <c>ComboBoxAutomationPeer</c> (UIA) cast to <c>ItemsControlAutomationPeer</c> fails
        /// while <c>WindowBackdropManager</c> re-applies <c>ThemeManager</c> styles.
        /// </summary>
        private static bool IsComboBoxAutomationPeerCastException(Exception ex)
        {
            // Only an InvalidCastException whose message names both types, and whose stack shows
            // theme or backdrop work, is suppressed.
            if (ex is not InvalidCastException) return false;

            // Message matching is ordinal, so it relies on the type names, which are not
            // translated.
            var message = ex.Message ?? string.Empty;
            if (!message.Contains("ComboBoxAutomationPeer", StringComparison.Ordinal) ||
                !message.Contains("IScrollProvider", StringComparison.Ordinal))
                return false;

            var stackTrace = ex.StackTrace ?? string.Empty;
            return stackTrace.Contains("ThemeManager.OnSystemThemeChanged", StringComparison.Ordinal) ||
                   stackTrace.Contains("ThemeManager.ApplyStyleOnWindow", StringComparison.Ordinal) ||
                   stackTrace.Contains("SystemResources.SystemThemeFilterMessage", StringComparison.Ordinal) ||
                   stackTrace.Contains("WindowBackdropManager", StringComparison.Ordinal);
        }

        /// <summary>
        /// Circular <c>Style</c> / template references while PresentationFramework.Aero2 or
        /// DarkNet theme dictionaries reload after <c>WM_THEMECHANGED</c> (not app-specific).
        /// </summary>
        private static bool IsWpfThemeCircularStyleException(Exception ex)
        {
            // A theme frame and a style or resource invalidation frame must both appear; either
            // one alone is not enough.
            if (ex is not InvalidOperationException) return false;

            var stackTrace = ex.StackTrace ?? string.Empty;
            return (stackTrace.Contains("ThemeManager.OnSystemThemeChanged", StringComparison.Ordinal) ||
                    stackTrace.Contains("ThemeManager.AddOrUpdateThemeResources", StringComparison.Ordinal)) &&
                   (stackTrace.Contains("UpdateStyleProperty", StringComparison.Ordinal) ||
                    stackTrace.Contains("InvalidateResourceReferences", StringComparison.Ordinal));
        }

        /// <summary>
        /// Flags a native COM error thrown by the WPF MIL render thread during a resize storm.
        /// <para>
        /// <c>0x88980406</c> (<c>HRESULT -2003303418</c>) is the render thread failure code, or a
        /// <c>COMException</c> raised from <c>HwndTarget.UpdateWindowSettings</c> / <c>HwndTarget.UpdateWindowPos</c>
        /// and the related HWND message frames.
        /// </para>
        /// </summary>
        private static bool IsWpfMilRenderThreadFailureCOMException(COMException comEx)
        {
            // The HRESULT is compared as a signed int, so the hex literal is reinterpreted with
            // unchecked; it equals -2003303418 as noted above.
            if (comEx.ErrorCode == unchecked((int)0x88980406)) return true;

            // Any other COMException code is still suppressed when it was thrown from these HWND
            // frames.
            var stackTrace = comEx.StackTrace ?? string.Empty;
            return stackTrace.Contains("HwndTarget.UpdateWindowSettings", StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndTarget.UpdateWindowPos",       StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndTarget.HandleMessage",         StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndSource.HwndTargetFilterMessage", StringComparison.Ordinal) ||
                   stackTrace.Contains("HwndSubclass.SubclassWndProc",     StringComparison.Ordinal);
        }

        /// <summary>
        /// Invalid negative width at <c>WmSizeChanged</c>:
        /// corrupt WM_SIZE lparam or GetWindowRect vs client-size race during resize+reconnect.
        /// </summary>
        private static bool IsWpfWindowSizeChangedArgumentException(Exception ex)
        {
            // The type test also matches derived types such as ArgumentOutOfRangeException and
            // ArgumentNullException.
            if (ex is not ArgumentException) return false;

            var stackTrace = ex.StackTrace ?? string.Empty;
            // Both frames must be present, which limits this to a property set made while handling
            // a size change.
            return stackTrace.Contains("Window.WmSizeChanged", StringComparison.Ordinal) &&
                   stackTrace.Contains("DependencyObject.SetValue", StringComparison.Ordinal);
        }

        /// <summary>
        /// Freezable event handler removal race during resize / auto-connect timer storm.
        /// MediaContext tries to unhook a handler that was never registered or was already removed.
        /// </summary>
        private static bool IsWpfFreezableHandlerException(Exception ex)
        {
            // The type test also matches derived argument exceptions, narrowed by the frame below.
            if (ex is not ArgumentException ae) return false;
            var stackTrace = ae.StackTrace ?? string.Empty;

            // Exception message is localized; the reliable signal is the WPF frame in the stack trace.
            return stackTrace.Contains("Freezable.HandlerRemove", StringComparison.Ordinal);
        }

        /// <summary>
        /// DWM composition and Aero2 failures that do not depend on the process itself.
        /// These are typically noisy artifacts during highly visual resizes on Windows.
        /// </summary>
        private static bool IsDwmException(COMException comEx)
        {
            // Cast to uint so the codes can be compared with their unsigned hex form.
            var errorCode = unchecked((uint)comEx.ErrorCode);
            // 0x80263001 DWM_E_COMPOSITIONDISABLED:
            // Composition is disabled (RDP session, UAC Secure Desktop, or Aero disabled).
            if (errorCode == 0x80263001 || errorCode == 0xD0000701) return true;

            // Avoid false-positives from unrelated errors by checking StackTrace context
            var stackTrace = comEx.StackTrace;
            // Unlike the other checks, a null stack is tested explicitly here, with the same
            // effect of no match.
            if (stackTrace != null && (
                stackTrace.Contains("DwmExtendFrameIntoClientArea", StringComparison.OrdinalIgnoreCase) ||
                stackTrace.Contains("WindowBackdropManager", StringComparison.OrdinalIgnoreCase) ||
                stackTrace.Contains("SystemThemeFilterMessage", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Logs font paths and process diagnostics when WPF FileNotFoundException or NullReferenceException is suppressed.
        /// </summary>
        private static void LogSuppressedFontDiagnostics(string source, Exception ex)
        {
            // The font paths are built from the application base directory, so the logged
            // existence flags describe the installed files, not the working directory.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var vazirmatnPath = Path.Combine(baseDir, "Themes", "Fonts", "Vazirmatn.ttf");
            var ethnocentricPath = Path.Combine(baseDir, "Themes", "Fonts", "ethnocentric.ttf");

            // Reading process counters allocates; under memory pressure this can throw
            // OutOfMemoryException, and the fallback logs the same line without them.
            try
            {
                using Process currentProcess = Process.GetCurrentProcess();
                AppLogger.Warn(
                    $"[{source}] Type={ex.GetType().FullName}; Message={ex.Message}; " +
                    $"CurrentCulture={CultureInfo.CurrentCulture.Name}; CurrentUICulture={CultureInfo.CurrentUICulture.Name}; " +
                    $"ThreadId={Environment.CurrentManagedThreadId}; HandleCount={currentProcess.HandleCount}; " +
                    $"WorkingSet={currentProcess.WorkingSet64}; PrivateMemory={currentProcess.PrivateMemorySize64}");
            }
            catch (OutOfMemoryException)
            {
                AppLogger.Warn(
                    $"[{source}] Type={ex.GetType().FullName}; Message={ex.Message}; " +
                    $"CurrentCulture={CultureInfo.CurrentCulture.Name}; CurrentUICulture={CultureInfo.CurrentUICulture.Name}; " +
                    $"ThreadId={Environment.CurrentManagedThreadId}; ProcessDiagnostics=Unavailable (OOM)");
            }

            // Runs outside the try block, so a failure here escapes into the handler that called
            // it.
            AppLogger.Warn(
                $"[{source}] Font files: VazirmatnExists={File.Exists(vazirmatnPath)} ({vazirmatnPath}), " +
                $"EthnocentricExists={File.Exists(ethnocentricPath)} ({ethnocentricPath})");

            // The stack is logged only when it has content, which avoids an empty "Stack:" line.
            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            {
                AppLogger.Warn($"[{source}] Stack: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Creating an instance subscribes three handlers; they are never removed, so a second
        /// instance logs every exception twice.
        /// </summary>
        public UnhandledExceptionTracer()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // App.Current must already exist when this runs, or the dereference throws.
            SollaTia.App.Current.DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += (object sender, UnobservedTaskExceptionEventArgs args) =>
            {
                AppLogger.Error($"Unobserved task exception: {args.Exception}");
                // Marks the exception as observed after logging so an unobserved task fault does
                // not escalate; the task's failure is otherwise ignored.
                args.SetObserved();
            };
        }

        /// <summary>
        /// Suppression works by setting Handled, which lets the dispatcher keep pumping; when no
        /// filter matches, Handled stays false and WPF's default handling follows.
        /// </summary>
        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            // Captures the handler's own call stack, which differs from the exception's stack, for
            // the log.
            var currentStackTrace = Environment.StackTrace;

            AppLogger.Error($"[DispatcherUnhandledException] Exception: {args.Exception}");
            AppLogger.Error($"[DispatcherUnhandledException] Stacktrace: {currentStackTrace}");

            try
            {
                using Process currentProcess = Process.GetCurrentProcess();
                AppLogger.Error(
                    $"[DispatcherUnhandledException] HandleCount={currentProcess.HandleCount} " +
                    $"WorkingSet={currentProcess.WorkingSet64} PrivateMemory={currentProcess.PrivateMemorySize64}");
            }
            catch (OutOfMemoryException)
            {
                AppLogger.Error("[DispatcherUnhandledException] ProcessDiagnostics=Unavailable (OOM)");
            }

            // Sentry context is attached before filtering, so suppressed exceptions also carry the
            // scope data.
            SentryDiagnostics.AttachToCurrentScope(args.Exception);

            // NamedPipeClientStream: service process terminated, pipe closed.
            // The user sees no interface and cannot recover; the service restarts automatically.
            if (args.Exception is IOException pipeEx && IsPipeException(pipeEx.Message))
            {
                AppLogger.Warn($"Named pipe exception suppressed in Dispatcher (service disconnected): {pipeEx.Message}");
                args.Handled = true;
                return;
            }

            if (IsLocalizeDictionaryFinalizerException(args.Exception))
            {
                AppLogger.Warn($"LocalizeDictionary finalizer FileNotFoundException suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsXamlMarkupExtensionsLoadingException(args.Exception))
            {
                AppLogger.Warn($"XAMLMarkupExtensions loading XamlParseException suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsWpfFontFileNotFoundException(args.Exception))
            {
                AppLogger.Warn(
                    $"WPF font FileNotFoundException suppressed in Dispatcher: {args.Exception.Message}. " +
                    $"CurrentUICulture={CultureInfo.CurrentUICulture.Name}");
                LogSuppressedFontDiagnostics("DispatcherUnhandledException/WpfFont", args.Exception);
                args.Handled = true;
                return;
            }

            // The inner exception is taken for the log because the filter may have unwrapped a
            // TargetInvocationException; with no inner the outer is used.
            if (IsWpfFontNullReferenceException(args.Exception))
            {
                var nreInner = args.Exception.InnerException ?? args.Exception;
                AppLogger.Warn(
                    $"WPF font NullReferenceException suppressed in Dispatcher: {nreInner.Message}. " +
                    $"CurrentUICulture={CultureInfo.CurrentUICulture.Name}");
                LogSuppressedFontDiagnostics("DispatcherUnhandledException/WpfFontNRE", nreInner);
                args.Handled = true;
                return;
            }

            // DWM Aero2 - maximize/restore can cause DWM composition race conditions on noisy resize storms.
            if (args.Exception is COMException comDwm && IsDwmException(comDwm))
            {
                AppLogger.Warn(
                    $"DWM composition exception suppressed in Dispatcher: 0x{unchecked((uint)comDwm.ErrorCode):X8} - {comDwm.Message}");
                args.Handled = true;
                return;
            }

            // WPF MIL render thread failure during a resize storm - the native DWM composition transaction failed, no recovery needed.
            if (args.Exception is COMException comMil && IsWpfMilRenderThreadFailureCOMException(comMil))
            {
                AppLogger.Warn(
                    $"WPF MIL render thread failure suppressed in Dispatcher: 0x{unchecked((uint)comMil.ErrorCode):X8} - {comMil.Message}");
                args.Handled = true;
                return;
            }

            // GDI/USER handle limit — window interface is likely unusable, no point crashing.
            if (args.Exception is Win32Exception win32 && IsQuotaException(win32))
            {
                AppLogger.Warn(
                    $"GDI/USER quota exception suppressed in Dispatcher: NativeErrorCode={win32.NativeErrorCode} - {win32.Message}");
                args.Handled = true;
                return;
            }

            // Precedes the Win32 window-message check, although the two match different exception
            // types.
            if (IsWpfWindowSizeChangedArgumentException(args.Exception))
            {
                AppLogger.Warn(
                    $"WPF WmSizeChanged invalid width suppressed in Dispatcher (corrupt WM_SIZE/GetWindowRect): {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsWpfWindowMessageWin32Exception(args.Exception))
            {
                AppLogger.Warn(
                    $"Win32 exception in WPF window message processing suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsWpfRenderingOutOfMemoryException(args.Exception))
            {
                AppLogger.Warn($"WPF rendering OutOfMemoryException suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsWpfThemeCircularStyleException(args.Exception))
            {
                AppLogger.Warn($"WPF theme circular Style reference suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsComboBoxAutomationPeerCastException(args.Exception))
            {
                AppLogger.Warn($"WPF ComboBoxAutomationPeer IScrollProvider cast suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsThreadPoolOutOfMemoryException(args.Exception))
            {
                AppLogger.Warn($"ThreadPool OutOfMemoryException suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsNativeOverlappedDisposalException(args.Exception))
            {
                AppLogger.Warn($"NativeOverlapped disposal race suppressed in Dispatcher (pipe teardown): {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsFontLoadingPopupException(args.Exception))
            {
                AppLogger.Warn("Font loading failure in popup suppressed in Dispatcher (missing font file during popup layout)");
                args.Handled = true;
                return;
            }

            if (IsCancellationTokenSourceNullReferenceException(args.Exception))
            {
                AppLogger.Warn($"CancellationTokenSource timer race suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsWpfFreezableHandlerException(args.Exception))
            {
                AppLogger.Warn($"WPF Freezable handler removal race suppressed in Dispatcher: {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            if (IsDispatcherTimerIntervalTooLargeException(args.Exception))
            {
                AppLogger.Warn($"DispatcherTimer interval overflow suppressed in Dispatcher (MediaContext next-render scheduling): {args.Exception.Message}");
                args.Handled = true;
                return;
            }

            // Reached only when nothing matched; Handled is left false.
            AppLogger.Error($"Unhandled Dispatcher exception: {args.Exception}");
        }

        /// <summary>
        /// This event cannot cancel termination; returning only skips the error log. When
        /// IsTerminating is true the process still ends.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            var currentStackTrace = Environment.StackTrace;
            // ExceptionObject may be a non-Exception value, in which case ex is null; hence the
            // null guards below.
            var ex = args.ExceptionObject as Exception;

            // Called even when ex is null.
            SentryDiagnostics.AttachToCurrentScope(ex);

            // NamedPipeClientStream: service process terminated, pipe closed.
            // The user sees no interface and cannot recover; the service restarts automatically.
            if (ex is IOException pipeEx && IsPipeException(pipeEx.Message))
            {
                AppLogger.Warn($"Named pipe exception suppressed (service disconnected): {pipeEx.Message}");
                return;
            }

            if (ex != null && IsLocalizeDictionaryFinalizerException(ex))
            {
                AppLogger.Warn($"LocalizeDictionary finalizer FileNotFoundException suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsXamlMarkupExtensionsLoadingException(ex))
            {
                AppLogger.Warn($"XAMLMarkupExtensions loading XamlParseException suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsWpfFontFileNotFoundException(ex))
            {
                AppLogger.Warn(
                    $"WPF font FileNotFoundException suppressed: {ex.Message}. " +
                    $"CurrentUICulture={CultureInfo.CurrentUICulture.Name}");
                LogSuppressedFontDiagnostics("UnhandledException/WpfFont", ex);
                return;
            }

            if (ex != null && IsWpfFontNullReferenceException(ex))
            {
                var nreInner = ex.InnerException ?? ex;
                AppLogger.Warn(
                    $"WPF font NullReferenceException suppressed: {nreInner.Message}. " +
                    $"CurrentUICulture={CultureInfo.CurrentUICulture.Name}");
                LogSuppressedFontDiagnostics("UnhandledException/WpfFontNRE", nreInner);
                return;
            }

            // DWM Aero2 - maximize/restore can cause DWM composition race conditions on noisy resize storms.
            if (ex is COMException comDwm && IsDwmException(comDwm))
            {
                AppLogger.Warn(
                    $"DWM composition exception suppressed: 0x{unchecked((uint)comDwm.ErrorCode):X8} - {comDwm.Message}");
                return;
            }

            // WPF MIL render thread failure during a resize storm - the native DWM composition transaction failed, no recovery needed.
            if (ex is COMException comMil && IsWpfMilRenderThreadFailureCOMException(comMil))
            {
                AppLogger.Warn(
                    $"WPF MIL render thread failure suppressed: 0x{unchecked((uint)comMil.ErrorCode):X8} - {comMil.Message}");
                return;
            }

            // GDI/USER handle limit — window interface is likely unusable, no point crashing.
            if (ex is Win32Exception win32 && IsQuotaException(win32))
            {
                AppLogger.Warn(
                    $"GDI/USER quota exception suppressed: NativeErrorCode={win32.NativeErrorCode} - {win32.Message}");
                return;
            }

            if (ex != null && IsWpfWindowSizeChangedArgumentException(ex))
            {
                AppLogger.Warn($"WPF WmSizeChanged invalid width suppressed (corrupt WM_SIZE/GetWindowRect): {ex.Message}");
                return;
            }

            if (ex != null && IsWpfWindowMessageWin32Exception(ex))
            {
                AppLogger.Warn($"Win32 exception in WPF window message processing suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsWpfRenderingOutOfMemoryException(ex))
            {
                AppLogger.Warn($"WPF rendering OutOfMemoryException suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsWpfThemeCircularStyleException(ex))
            {
                AppLogger.Warn($"WPF theme circular Style reference suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsComboBoxAutomationPeerCastException(ex))
            {
                AppLogger.Warn($"WPF ComboBoxAutomationPeer IScrollProvider cast suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsThreadPoolOutOfMemoryException(ex))
            {
                AppLogger.Warn($"ThreadPool OutOfMemoryException suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsNativeOverlappedDisposalException(ex))
            {
                AppLogger.Warn($"NativeOverlapped disposal race suppressed (pipe teardown): {ex.Message}");
                return;
            }

            if (ex != null && IsFontLoadingPopupException(ex))
            {
                // This is the only filter that checks IsTerminating, so it logs an error when the
                // process is about to end anyway.
                if (args.IsTerminating)
                {
                    AppLogger.Error(ex, "Font loading failure in popup detected (IsTerminating=true, missing font file during popup layout)");
                }
                else
                {
                    AppLogger.Warn(ex, "Font loading failure in popup detected (missing font file during popup layout)");
                }
                return;
            }

            if (ex != null && IsCancellationTokenSourceNullReferenceException(ex))
            {
                AppLogger.Warn($"CancellationTokenSource timer race suppressed (gRPC deadline): {ex.Message}");
                return;
            }

            if (ex != null && IsWpfFreezableHandlerException(ex))
            {
                AppLogger.Warn($"WPF Freezable handler removal race suppressed: {ex.Message}");
                return;
            }

            if (ex != null && IsDispatcherTimerIntervalTooLargeException(ex))
            {
                AppLogger.Warn($"DispatcherTimer interval overflow suppressed (MediaContext next-render scheduling): {ex.Message}");
                return;
            }

            // The null-safe fallback writes "Unknown" when the thrown object was not an Exception.
            AppLogger.Error($"Unhandled AppDomain exception (IsTerminating={args.IsTerminating}): {ex?.Message ?? "Unknown"}");
            if (ex != null)
            {
                AppLogger.Error($"[UnhandledException] Exception: {ex}");
            }

            AppLogger.Error($"[UnhandledException] Stacktrace: {currentStackTrace}");
        }
    }
}
