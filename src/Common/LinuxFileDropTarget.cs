/*
 * Registers an XDND drop target for an Avalonia window running on 64-bit X11 and turns dropped
 * file URIs into local paths. The constructor opens its own X display connection and creates a
 * hidden 1x1 proxy window. It advertises the proxy through XdndProxy and XdndAware on both the
 * proxy and the Avalonia window, so drag messages arrive on the private connection. A 25 ms
 * DispatcherTimer drains that connection in PollEvents, which follows the Enter, Position, Leave
 * and Drop messages, requests the selection as text/uri-list and hands the parsed paths to the
 * addFiles callback. Finish and Dispose reset the shared drag state and report the outcome back to
 * the source.
 */
using System.Text;
using Avalonia.Input;
using Avalonia.Threading;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// Minimal XDND 5 file drop target for an Avalonia top-level window.
    /// </summary>
    internal sealed class LinuxFileDropTarget : IDisposable
    {
        /// <summary>
        /// X11 event type codes, compared with XEvent.Type in PollEvents.
        /// </summary>
        private const int ClientMessage = 33;
        private const int SelectionNotify = 31;
        /// <summary>
        /// Upper bound for the uri-list reply, 4 MiB. ReadFiles requests it as MaxUriBytes / 4
        /// because XGetWindowProperty counts the length in 32-bit units.
        /// </summary>
        private const int MaxUriBytes = 4 * 1024 * 1024;

        private readonly Avalonia.Controls.Window window;
        private readonly Func<IReadOnlyList<string>, Task> addFiles;
        private readonly Action<bool> highlight;
        private readonly Action<Exception> reportError;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// display is the private connection, target the Avalonia window, proxy the hidden window
        /// that receives drag messages, and source the window of the current drag, zero when there
        /// is none.
        /// </summary>
        private nint display, target, proxy, source;
        private readonly Dictionary<string, nint> atoms = new();
        private int version;
        /// <summary>
        /// acceptsFiles is set when the source offers text/uri-list. receiving is true from
        /// XdndDrop until the selection reply is handled. processing keeps PollEvents from running
        /// again while it awaits addFiles.
        /// </summary>
        private bool acceptsFiles, receiving, processing, disposed;
        /// <summary>
        /// TickCount64 value after which an unanswered drop is abandoned.
        /// </summary>
        private long deadline;

        public LinuxFileDropTarget(Avalonia.Controls.Window window,
            Func<IReadOnlyList<string>, Task> addFiles,
            Action<bool> highlight, Action<Exception> reportError)
        {
            this.window = window;
            this.addFiles = addFiles;
            this.highlight = highlight;
            this.reportError = reportError;
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            timer.Tick += PollEvents;
            // On other platforms or with non-X11 handles the timer is never started and display
            // stays zero, so Dispose only detaches the timer.
            if (!OperatingSystem.IsLinux()) return;
            var handle = window.TryGetPlatformHandle();
            // XEvent's explicit field offsets follow the 64-bit Xlib layout, so 32-bit processes
            // are skipped.
            if (handle?.HandleDescriptor != "XID" || nint.Size != 8) return;
            try
            {
                target = handle.Handle;
                display = XOpenDisplay(nint.Zero);
                if (display == nint.Zero)
                    throw new IOException("Не удалось открыть X11 для приема файлов.");
                proxy = XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
                if (proxy == nint.Zero)
                    throw new IOException("Не удалось создать X11-обработчик файлов.");
                // The proxy points XdndProxy at itself and the Avalonia window points it at the
                // proxy, so sources send drag messages to the proxy. The ATOM value 5 announces
                // protocol version 5.
                SetProperty(proxy, "XdndProxy", "WINDOW", proxy);
                SetProperty(proxy, "XdndAware", "ATOM", (nint)5);
                SetProperty(target, "XdndProxy", "WINDOW", proxy);
                SetProperty(target, "XdndAware", "ATOM", (nint)5);
                XFlush(display);
                timer.Start();
            }
            catch
            {
                // Dispose releases whatever was created before the failure, and then the exception
                // reaches the caller.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Caches atoms by name, so each name costs one XInternAtom round trip per connection. An
        /// onlyExisting of 0 creates atoms that do not exist yet.
        /// </summary>
        private nint Atom(string name)
        {
            if (!atoms.TryGetValue(name, out var atom))
                atoms[name] = atom = XInternAtom(display, name, 0);
            return atom;
        }
        /// <summary>
        /// Mode 0 replaces the property with a single 32-bit item.
        /// </summary>
        private void SetProperty(nint handle, string name, string type, nint value)
            => XChangeProperty(display, handle, Atom(name), Atom(type), 32, 0,
                [value], 1);
        /// <summary>
        /// Runs on the UI thread from the timer. Because it awaits addFiles, later ticks can fire
        /// before it returns. The processing flag makes them return at once, so only one pass reads
        /// events at a time and events stay in order.
        /// </summary>
        private async void PollEvents(object? sender, EventArgs args)
        {
            if (disposed || processing || display == nint.Zero) return;
            processing = true;
            try
            {
                // The timeout is checked before events are read. A source that never answers the
                // selection request therefore still ends the drop through the catch block, 5000 ms
                // after XdndDrop.
                if (receiving && Environment.TickCount64 > deadline)
                    throw new IOException("Истекло время ожидания перетаскиваемых файлов.");
                // At most 64 events are read per tick, so one tick cannot hold the UI thread while
                // a long queue drains; the rest wait for the next tick.
                for (var i = 0; i < 64 && !disposed && XPending(display) > 0; i++)
                {
                    XNextEvent(display, out var ev);
                    // For SelectionNotify the shared struct fields hold the requestor (Window),
                    // the selection (MessageType) and the property (Data0). A property of None
                    // instead of WLineDroppedFiles means the source refused the conversion.
                    if (ev.Type == SelectionNotify && receiving && ev.Window == proxy &&
                        ev.MessageType == Atom("XdndSelection"))
                    {
                        if (ev.Data0 != Atom("WLineDroppedFiles"))
                            throw new IOException("Источник не передал список файлов.");
                        var files = ReadFiles();
                        await addFiles(files);
                        // disposed is checked again because Dispose may run while addFiles is
                        // awaited, and by then the display has been closed.
                        if (!disposed) Finish(true);
                    }
                    else if (ev.Type == ClientMessage && (ev.Window == target || ev.Window == proxy))
                    {
                        if (ev.MessageType == Atom("XdndEnter"))
                        {
                            // A new XdndEnter while a drop still awaits its data abandons that
                            // drop and tells the old source it failed.
                            if (receiving) Finish(false);
                            source = ev.Data0;
                            // The protocol version sits in the top byte of Data1 and is capped at
                            // 5. For example, Data1 = 0x05000001 gives version 5 with bit 0 set,
                            // which means the types must be read from XdndTypeList.
                            version = (int)Math.Min(5, (ev.Data1.ToInt64() >> 24) & 0xff);
                            acceptsFiles = version >= 3 && HasUriList(ev);
                        }
                        else if (ev.Data0 == source && ev.MessageType == Atom("XdndPosition"))
                        {
                            // In XdndStatus, bit 0 of Data1 accepts the drop and bit 1 asks for
                            // further position messages. So 3 accepts with XdndActionCopy, and 2
                            // refuses with no action.
                            var accepted = acceptsFiles && window.IsEnabled && !receiving;
                            highlight(accepted);
                            Send("XdndStatus", accepted ? (nint)3 : (nint)2, 0, 0,
                                accepted ? Atom("XdndActionCopy") : 0);
                        }
                        else if (ev.Data0 == source && ev.MessageType == Atom("XdndLeave"))
                        {
                            // While receiving, the Leave is ignored so the pending drop keeps its
                            // source for the XdndFinished reply.
                            if (!receiving) { source = 0; highlight(false); }
                        }
                        else if (ev.Data0 == source && ev.MessageType == Atom("XdndDrop"))
                        {
                            highlight(false);
                            // A refused drop gets an immediate failed XdndFinished instead of a
                            // data request.
                            if (!acceptsFiles || !window.IsEnabled || receiving)
                            {
                                Finish(false);
                                continue;
                            }
                            receiving = true;
                            deadline = Environment.TickCount64 + 5000;
                            // Asks the source to write the uri-list into the WLineDroppedFiles
                            // property on the proxy, using the drop timestamp from Data2. The
                            // answer arrives later as the SelectionNotify handled above.
                            XConvertSelection(display, Atom("XdndSelection"), Atom("text/uri-list"),
                                Atom("WLineDroppedFiles"), proxy, ev.Data2);
                            XFlush(display);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // After Dispose the error is dropped, since the display and the callbacks no
                // longer apply.
                if (!disposed)
                {
                    Finish(false);
                    reportError(error);
                }
            }
            finally
            {
                processing = false;
            }
        }

        /// <summary>
        /// If bit 0 of Data1 is set, the full type list is read from the XdndTypeList property on
        /// the source window. Otherwise only the up to three types carried in Data2 to Data4 are
        /// checked.
        /// </summary>
        private bool HasUriList(XEvent ev)
        {
            var uriList = Atom("text/uri-list");
            if ((ev.Data1.ToInt64() & 1) != 0)
            {
                var status = XGetWindowProperty(display, source, Atom("XdndTypeList"), 0, 1024, 0, Atom("ATOM"),
                    out var type, out var format, out var count, out _, out var data);
                try
                {
                    if (status != 0 || type != Atom("ATOM") || format != 32) return false;
                    // Xlib returns format-32 items as C longs, so on this 64-bit process items are
                    // nint.Size bytes apart.
                    for (var i = 0u; i < count; i++)
                        if (Marshal.ReadIntPtr(data, (int)i * nint.Size) == uriList) return true;
                    return false;
                }
                finally { if (data != 0) XFree(data); }
            }
            return ev.Data2 == uriList || ev.Data3 == uriList || ev.Data4 == uriList;
        }

        private IReadOnlyList<string> ReadFiles()
        {
            // Deletes the property after reading it (delete 1). It accepts any type (0) so that a
            // wrong type reaches the check below instead of returning nothing.
            var status = XGetWindowProperty(display, proxy, Atom("WLineDroppedFiles"), 0, MaxUriBytes / 4, 1, 0,
                out var type, out var format, out var count, out var remaining, out var data);
            try
            {
                // A nonzero remaining means the reply is larger than the requested 4 MiB, so an
                // oversized list is rejected instead of truncated.
                if (status != 0 || type != Atom("text/uri-list") || format != 8 || remaining != 0 || count > MaxUriBytes)
                    throw new IOException("Не удалось получить список файлов: неподдерживаемый или слишком большой ответ источника.");
                var bytes = new byte[(int)count];
                if (bytes.Length != 0)
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                var result = new List<string>();
                // Splitting on both CR and LF with empty entries removed handles CRLF line ends.
                // Lines starting with # are uri-list comments.
                foreach (var raw in Encoding.UTF8.GetString(bytes)
                             .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (raw.StartsWith('#')) continue;
                    if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || !uri.IsFile ||
                        (!string.IsNullOrEmpty(uri.Host) &&
                         !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("Перетаскивание поддерживает только локальные файлы.");
                    result.Add(uri.LocalPath);
                }
                if (result.Count == 0)
                    throw new IOException("Источник передал пустой список файлов.");
                return result;
            }
            finally { if (data != 0) XFree(data); }
        }

        /// <summary>
        /// Sends a format-32 ClientMessage to the current source, with the Avalonia window in
        /// Data0. Does nothing when no source is set.
        /// </summary>
        private void Send(string message, nint data1, nint data2, nint data3, nint data4)
        {
            if (source == 0) return;
            var ev = new XEvent { Type = ClientMessage, Display = display, Window = source,
                MessageType = Atom(message), Format = 32, Data0 = target, Data1=data1,
                Data2=data2, Data3=data3, Data4=data4 };
            XSendEvent(display, source, 0, 0, ref ev);
            XFlush(display);
        }

        /// <summary>
        /// Ends the current drag. If a source is known, it sends XdndFinished with bit 0 of Data1
        /// set on success and XdndActionCopy as the action. It then clears the drag state and the
        /// highlight.
        /// </summary>
        private void Finish(bool success)
        {
            if (source != 0) Send("XdndFinished", success ? (nint)1 : 0,
                success ? Atom("XdndActionCopy") : 0, 0, 0);
            receiving = acceptsFiles = false;
            source = 0;
            highlight(false);
        }

        /// <summary>
        /// Repeated calls return at once. The timer is stopped first, so no tick touches the
        /// display after it is closed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            timer.Stop();
            timer.Tick -= PollEvents;
            if (display == nint.Zero) return;
            // A drop still waiting for its data is reported to its source as failed before the
            // connection closes.
            if (receiving) Finish(false);
            if (target != 0)
            {
                XDeleteProperty(display, target, Atom("XdndProxy"));
                XDeleteProperty(display, target, Atom("XdndAware"));
            }
            if (proxy != 0) XDestroyWindow(display, proxy);
            XCloseDisplay(display);
            display = 0;
        }

        /// <summary>
        /// Mirrors the 192-byte Xlib event union on 64-bit. Only the client message fields are
        /// declared, and SelectionNotify is read through the same offsets.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 192)]
        private struct XEvent
        {
            [FieldOffset(0)] public int Type;
            [FieldOffset(24)] public nint Display;
            [FieldOffset(32)] public nint Window;
            [FieldOffset(40)] public nint MessageType;
            [FieldOffset(48)] public int Format;
            [FieldOffset(56)] public nint Data0;
            [FieldOffset(64)] public nint Data1;
            [FieldOffset(72)] public nint Data2;
            [FieldOffset(80)] public nint Data3;
            [FieldOffset(88)] public nint Data4;
        }
        [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(nint name);
        [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint display);
        [DllImport("libX11.so.6")] private static extern nint XCreateSimpleWindow(nint display,
            nint parent, int x, int y, uint width, uint height, uint borderWidth,
            nuint border, nuint background);
        [DllImport("libX11.so.6", CharSet = CharSet.Ansi)]
        private static extern nint XInternAtom(nint display, string name, int onlyExisting);
        [DllImport("libX11.so.6")] private static extern int XChangeProperty(nint display,
            nint window, nint property, nint type, int format, int mode,
            nint[] data, int count);
        [DllImport("libX11.so.6")] private static extern int XGetWindowProperty(nint display,
            nint window, nint property, nint offset, nint length, int delete,
            nint requestedType, out nint actualType, out int format,
            out nuint count, out nuint remaining, out nint data);
        [DllImport("libX11.so.6")] private static extern int XConvertSelection(nint display,
            nint selection, nint type, nint property, nint requestor, nint time);
        [DllImport("libX11.so.6")] private static extern int XPending(nint display);
        [DllImport("libX11.so.6")] private static extern int XNextEvent(nint display,
            out XEvent ev);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(nint display,
            nint window, int propagate, nint mask, ref XEvent ev);
        [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
        [DllImport("libX11.so.6")] private static extern int XFree(nint data);
        [DllImport("libX11.so.6")] private static extern int XDeleteProperty(nint display,
            nint window, nint property);
        [DllImport("libX11.so.6")] private static extern int XDestroyWindow(nint display,
            nint window);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
    }
}
