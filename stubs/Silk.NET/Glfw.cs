// Stand-in for the Silk.NET windowing/input packages (not served by NuGet here): the GLFW 3.3 C functions and constants the
// replacement uses, imported by P/Invoke from Debian's libglfw3 (libglfw.so.3). Strings GLFW hands back are GLFW's memory and
// are read as pointers; callbacks are static [UnmanagedCallersOnly] methods, so nothing has to be kept alive.
using System.Runtime.InteropServices;

namespace Silk.NET.Glfw;

/// <summary>
/// GLFW's C functions keep their own names here and are static, bound straight to libglfw.so.3.
/// Silk.NET's GLFW binding instead hands out an instance from Glfw.GetApi, and its methods drop the
/// glfw prefix, such as Init and CreateWindow.
/// </summary>
internal static unsafe class Glfw
{
    private const string Lib = "libglfw.so.3";

    public const int True = 1;
    public const int False = 0;

    public const int Release = 0;
    public const int Press = 1;
    public const int Repeat = 2;

    public const int Visible = 0x00020004;
    public const int RedBits = 0x00021001;
    public const int GreenBits = 0x00021002;
    public const int BlueBits = 0x00021003;
    public const int AlphaBits = 0x00021004;
    public const int StencilBits = 0x00021006;
    public const int ContextCreationApi = 0x0002200B;
    public const int EglContextApi = 0x00036002;

    public const int ArrowCursor = 0x00036001;
    public const int IBeamCursor = 0x00036002;
    public const int CrosshairCursor = 0x00036003;
    public const int HandCursor = 0x00036004;
    public const int HResizeCursor = 0x00036005;
    public const int VResizeCursor = 0x00036006;

    [DllImport(Lib)] public static extern int glfwInit();
    [DllImport(Lib)] public static extern void glfwTerminate();
    [DllImport(Lib)] public static extern int glfwGetError(byte** description);
    [DllImport(Lib)] public static extern void glfwDefaultWindowHints();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern nint glfwCreateWindow(int width, int height, byte* title, nint monitor, nint share);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(nint window);
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(nint window);
    [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(nint window, int value);
    [DllImport(Lib)] public static extern void glfwSetWindowUserPointer(nint window, nint pointer);
    [DllImport(Lib)] public static extern nint glfwGetWindowUserPointer(nint window);
    [DllImport(Lib)] public static extern int glfwGetWindowAttrib(nint window, int attrib);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(nint window, int* width, int* height);
    [DllImport(Lib)] public static extern void glfwSetWindowSize(nint window, int width, int height);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(nint window, int* width, int* height);
    [DllImport(Lib)] public static extern void glfwShowWindow(nint window);
    [DllImport(Lib)] public static extern void glfwHideWindow(nint window);
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(nint window);
    [DllImport(Lib)] public static extern void glfwSwapInterval(int interval);
    [DllImport(Lib)] public static extern void glfwSwapBuffers(nint window);
    [DllImport(Lib)] public static extern nint glfwGetProcAddress(byte* name);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern void glfwWaitEventsTimeout(double timeout);
    [DllImport(Lib)] public static extern double glfwGetTime();

    [DllImport(Lib)] public static extern void glfwGetCursorPos(nint window, double* x, double* y);
    [DllImport(Lib)] public static extern int glfwGetKey(nint window, int key);
    [DllImport(Lib)] public static extern byte* glfwGetClipboardString(nint window);
    [DllImport(Lib)] public static extern void glfwSetClipboardString(nint window, byte* text);
    [DllImport(Lib)] public static extern nint glfwCreateStandardCursor(int shape);
    [DllImport(Lib)] public static extern void glfwSetCursor(nint window, nint cursor);

    [DllImport(Lib)] public static extern nint glfwSetWindowSizeCallback(nint window, delegate* unmanaged<nint, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetFramebufferSizeCallback(nint window, delegate* unmanaged<nint, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetCursorPosCallback(nint window, delegate* unmanaged<nint, double, double, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetMouseButtonCallback(nint window, delegate* unmanaged<nint, int, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetScrollCallback(nint window, delegate* unmanaged<nint, double, double, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetKeyCallback(nint window, delegate* unmanaged<nint, int, int, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetCharCallback(nint window, delegate* unmanaged<nint, uint, void> callback);

    /// <summary>The description of GLFW's last error, or null when there was none.</summary>
    public static string? LastError()
    {
        byte* description = null;
        return glfwGetError(&description) != 0 && description != null ? Marshal.PtrToStringUTF8((nint)description) : null;
    }

    /// <summary>A NUL-terminated UTF-8 copy of <paramref name="text"/> for GLFW to read.</summary>
    public static byte[] Utf8(string text)
    {
        var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(text) + 1];
        System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        return bytes;
    }
}
