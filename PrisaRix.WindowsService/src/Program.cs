/*
 * Entry point for the Windows service. Main sets COM security for the whole process, creates one
 * UpdateService, clears the trace listeners, and then gives control to the service control
 * manager.
 */
using PrisaRix.Core;
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace PrisaRix.WindowsService
{
    static class Program
    {
        /// <summary>
        /// Win32 import that returns an HRESULT. It sets COM security for the whole process, so it
        /// has to run before the process marshals any COM interface, which is why it is the first
        /// call in Main.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Auto)]
        public static extern int CoInitializeSecurity(
            IntPtr pVoid,
            int cAuthSvc,
            IntPtr asAuthSvc,
            IntPtr pReserved1,
            RpcAuthnLevel level,
            RpcImpLevel impers,
            IntPtr pAuthList,
            EoAuthnCap dwCapabilities,
            IntPtr pReserved3
        );

        public enum RpcAuthnLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6
        }

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Flag values for dwCapabilities; Main passes None, so it sets no capability flags.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0x00,
            MutualAuth = 0x01,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            AnyAuthority = 0x80,
            MakeFullSic = 0x100,
            Default = 0x800,
            SecureRefs = 0x02,
            AccessControl = 0x04,
            AppId = 0x08,
            Dynamic = 0x10,
            RequireFullSic = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAaa = 0x1000
        }

        static void Main()
        {
            // A cAuthSvc of -1 lets COM choose the authentication services, and Impersonate lets
            // servers this process calls act under its identity.
            int hres = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RpcAuthnLevel.Default, RpcImpLevel.Impersonate, IntPtr.Zero, EoAuthnCap.None, IntPtr.Zero);

            UpdateService PrisaRixService = new UpdateService();

            // Removes every registered Trace listener, including the default one.
            System.Diagnostics.Trace.Listeners.Clear();

            ServiceBase[] ServicesToRun = new System.ServiceProcess.ServiceBase[] { PrisaRixService };
            // Blocks until every service in the array has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
