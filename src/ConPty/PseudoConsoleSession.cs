/*
 * Starts a program inside a Windows pseudo console and gives the caller unbuffered byte streams
 * for that console's output and input. Start makes two anonymous pipes and creates the console
 * over their console-side ends. It then puts the console handle into a one-entry process-thread
 * attribute list, which CreateProcessW reads through the extended startup info. The session owns
 * the console handle, the attribute-list memory and the process handle, and Dispose releases
 * whichever of them is set; Start calls Dispose when any step fails. CommandLine builds the text
 * passed to CreateProcessW.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace VideoGameDiaries.Setup.ConPty;

/// <summary>
/// A process started inside a Windows pseudo console (ConPTY), with the console's output and
/// input as streams.
/// </summary>
public sealed class PseudoConsoleSession : IDisposable
{
    /// <summary>
    /// Tells CreateProcessW that the startup info is the extended form, so it reads AttributeList.
    /// </summary>
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    /// <summary>
    /// The key under which the console handle is stored; the value is the handle itself,
    /// pointer-sized, as the UpdateProcThreadAttribute call passes it.
    /// </summary>
    private const int ProcThreadAttributePseudoConsole = 0x00020016;

    /// <summary>
    /// Zero until CreatePseudoConsole succeeds and reset to zero once closed, so Dispose closes it
    /// at most once.
    /// </summary>
    private IntPtr _pseudoConsole;
    /// <summary>
    /// Memory from AllocHGlobal; a failed initialization frees it and resets this to zero, so
    /// Dispose never deletes a list that was not set up.
    /// </summary>
    private IntPtr _attributeList;
    /// <summary>
    /// Null until CreateProcessW succeeds; GetExitCode reads the exit code through it.
    /// </summary>
    private SafeProcessHandle? _processHandle;

    /// <summary>
    /// Sessions come only from Start.
    /// </summary>
    private PseudoConsoleSession()
    {
    }

    /// <summary>The console's output: UTF-8 text with VT sequences.</summary>
    public Stream Output { get; private set; } = Stream.Null;

    /// <summary>The console's input, read as typed keys.</summary>
    public Stream Input { get; private set; } = Stream.Null;

    /// <summary>
    /// Opened by process id, apart from _processHandle, which Dispose closes.
    /// </summary>
    public Process Process { get; private set; } = null!;

    /// <summary>
    /// columns and rows are cast to short, so values above 32767 wrap. Any failed step disposes
    /// what was built and throws a Win32Exception.
    /// </summary>
    public static PseudoConsoleSession Start(
        string fileName, string[] arguments, string workingDirectory, int columns, int rows)
    {
        // Created first so the catch can dispose whatever part of it exists.
        var session = new PseudoConsoleSession();
        // The console-side ends stay in locals because they are released once the console exists;
        // the catch releases them if that point is never reached.
        SafeFileHandle? consoleInput = null;
        SafeFileHandle? consoleOutput = null;
        try
        {
            // The console reads what we write to Input; a buffer size of 0 makes each Write go
            // straight to the pipe.
            Check(CreatePipe(out consoleInput, out var inputWrite, IntPtr.Zero, 0));
            session.Input = new FileStream(inputWrite, FileAccess.Write, 0);
            Check(CreatePipe(out var outputRead, out consoleOutput, IntPtr.Zero, 0));
            session.Output = new FileStream(outputRead, FileAccess.Read, 0);

            var result = CreatePseudoConsole(
                new Coord((short)columns, (short)rows), consoleInput, consoleOutput, 0, out session._pseudoConsole);
            // A negative HRESULT is a failure. For example, Windows error 5 arrives as 0x80070005:
            // masking gives 0x00070000, so the exception gets 5.
            if (result < 0)
            {
                // The failures it reports are Windows errors wrapped as HRESULTs (facility 7).
                throw new Win32Exception((result & 0x07FF0000) == 0x00070000 ? result & 0xFFFF : result);
            }
            // The console holds its own copies of these ends; ours would keep the pipes from breaking.
            consoleInput.Dispose();
            consoleOutput.Dispose();

            // The first call has no list, fails on purpose and only writes the needed byte count
            // into size.
            var size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            session._attributeList = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(session._attributeList, 1, 0, ref size))
            {
                // Built before FreeHGlobal so it captures the last error from the failed call.
                var error = new Win32Exception();
                Marshal.FreeHGlobal(session._attributeList);
                // Reset so the Dispose in the catch neither deletes nor frees this memory a second
                // time.
                session._attributeList = IntPtr.Zero;
                throw error;
            }
            Check(UpdateProcThreadAttribute(session._attributeList, 0, ProcThreadAttributePseudoConsole,
                session._pseudoConsole, IntPtr.Size, IntPtr.Zero, IntPtr.Zero));

            var startupInfo = new StartupInfoEx { AttributeList = session._attributeList };
            // Must be the extended struct's size; together with ExtendedStartupInfoPresent this
            // makes Windows read the attribute list.
            startupInfo.StartupInfo.Size = Marshal.SizeOf<StartupInfoEx>();
            // CreateProcessW may write to the command line, so it gets a buffer of its own.
            var commandLine = new StringBuilder(CommandLine(fileName, arguments));
            // With no application name, the program is the first token of the command line.
            // Handles are not inherited, so the child reaches the pipes only through the pseudo
            // console.
            Check(CreateProcessW(null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                ExtendedStartupInfoPresent, IntPtr.Zero, workingDirectory, ref startupInfo, out var processInfo));
            // The thread handle is never used, so it is closed at once.
            CloseHandle(processInfo.Thread);
            session._processHandle = new SafeProcessHandle(processInfo.Process, ownsHandle: true);
            session.Process = Process.GetProcessById(processInfo.ProcessId);
            return session;
        }
        catch
        {
            // Disposing a SafeHandle twice does nothing, so these can run whether or not the
            // earlier Dispose calls were reached.
            consoleInput?.Dispose();
            consoleOutput?.Dispose();
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only for a session returned by Start and not yet disposed. While the process runs, Windows
    /// reports 259 (STILL_ACTIVE) rather than an exit code.
    /// </summary>
    public int GetExitCode()
    {
        Check(GetExitCodeProcess(_processHandle!, out var exitCode));
        return exitCode;
    }

    /// <summary>
    /// Closes the console and everything it holds. Process stays usable for HasExited.
    /// </summary>
    public void Dispose()
    {
        // Our end of the output closes first, so the pipe breaks and ClosePseudoConsole need not
        // wait for its last frame to be read: the reader may be waiting on this very thread.
        Output.Dispose();
        Input.Dispose();
        // The zero check covers a second Dispose and a Start that failed before the console
        // existed.
        if (_pseudoConsole != IntPtr.Zero)
        {
            ClosePseudoConsole(_pseudoConsole);
            _pseudoConsole = IntPtr.Zero;
        }
        if (_attributeList != IntPtr.Zero)
        {
            // The list is deleted before its memory is freed.
            DeleteProcThreadAttributeList(_attributeList);
            Marshal.FreeHGlobal(_attributeList);
            _attributeList = IntPtr.Zero;
        }
        _processHandle?.Dispose();
    }

    /// <summary>
    /// Joins the file name and arguments by the Windows command-line rules, so that each
    /// argument arrives whole, spaces, quotes and trailing backslashes included.
    /// </summary>
    internal static string CommandLine(string fileName, string[] arguments)
    {
        var line = new StringBuilder();
        // The file name goes first and is quoted by the same rules as the arguments.
        foreach (var argument in arguments.Prepend(fileName))
        {
            if (line.Length > 0)
            {
                line.Append(' ');
            }
            // An empty argument is quoted as "" so it still counts as an argument.
            if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
            {
                line.Append(argument);
                continue;
            }
            line.Append('"');
            // Counts backslashes until the next character shows whether they must be doubled.
            var backslashes = 0;
            foreach (var c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes are literal unless a quote follows: then each is doubled, and the
                // quote itself is escaped.
                line.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes sit before the closing quote, so they are doubled: C:\a b\
            // becomes "C:\a b\\". Likewise say "hi"\ becomes "say \"hi\"\\".
            line.Append('\\', backslashes * 2).Append('"');
        }
        return line.ToString();
    }

    /// <summary>
    /// new Win32Exception() reads the thread's last Win32 error, so Check suits only imports
    /// declared with SetLastError = true.
    /// </summary>
    private static void Check(bool succeeded)
    {
        if (!succeeded)
        {
            throw new Win32Exception();
        }
    }

    /// <summary>
    /// Passed by value: X is the column count, Y the row count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    /// <summary>
    /// Mirrors STARTUPINFOW field for field. Only Size is set, so every other field stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int Size;
        public IntPtr Reserved;
        public IntPtr Desktop;
        public IntPtr Title;
        public int X;
        public int Y;
        public int XSize;
        public int YSize;
        public int XCountChars;
        public int YCountChars;
        public int FillAttribute;
        public int Flags;
        public short ShowWindow;
        public short Reserved2Size;
        public IntPtr Reserved2;
        public IntPtr StdInput;
        public IntPtr StdOutput;
        public IntPtr StdError;
    }

    /// <summary>
    /// AttributeList must follow the embedded struct directly, as in STARTUPINFOEXW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    /// <summary>
    /// Filled in by CreateProcessW with two handles that the caller must close.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// A size of 0 asks for the default pipe buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(
        out SafeFileHandle readPipe, out SafeFileHandle writePipe, IntPtr pipeAttributes, int size);

    /// <summary>
    /// Reports failure through its HRESULT return, not the last error.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(
        Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr pseudoConsole);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr pseudoConsole);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(
        IntPtr attributeList, int attributeCount, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr attributeList, uint flags, IntPtr attribute,
        IntPtr value, IntPtr size, IntPtr previousValue, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr attributeList);

    /// <summary>
    /// CharSet.Unicode matches the W entry point, and the StringBuilder gives it a writable buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string currentDirectory, ref StartupInfoEx startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out int exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
