using System.Threading;
using System.Diagnostics;


/// <summary>
/// Guards against a second running copy; one instance per machine is enforced through a named
/// mutex.
/// </summary>
public class SingleProcess
{
    // Provides system local or global exclusion of threads or processes
    private Mutex m_mutex = null;

    // This method will initialize the Mutex object with out for
    // success flag
    public SingleProcess()
    {
        bool mutexStatus = false;
        // Taking ownership at creation means only the first process gets mutexStatus true; any
        // later copy sees false while this mutex is held.
        m_mutex = new Mutex(true, "RMClient_AutoIP", out mutexStatus);

        // check if named system wide Mutex created or opened or not
        if (!mutexStatus)
        {
            // Kill the process
            Process.GetCurrentProcess().Kill();
        }
    }

    // Keeps this application one instance 
    public static SingleProcess singleProcess = new SingleProcess();
}
