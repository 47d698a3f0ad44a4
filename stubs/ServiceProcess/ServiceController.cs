// Stand-in for the Windows service control manager, which this machine lacks. Each file in the
// folder "services" beside the running program is one installed service, named like the service,
// and its text is the service's status: Running or Stopped.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        StartPending,
        StopPending,
        Running
    }

    public class ServiceController
    {
        private static readonly string ServicesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services");

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(File.ReadAllText(StatusFile).Trim());

        private string StatusFile => Path.Combine(ServicesDir, ServiceName);

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(ServicesDir))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(ServicesDir).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        public void Stop()
        {
            File.WriteAllText(StatusFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            File.WriteAllText(StatusFile, ServiceControllerStatus.Running.ToString());
        }
    }
}
