using System.Runtime.InteropServices;

partial class TaskbarProgress
{
    /// <summary>
    /// The shell's TaskbarList COM class, created through ole32; ITaskbarList3 is cast from it.
    /// </summary>
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    class CTaskbarList { }
}
