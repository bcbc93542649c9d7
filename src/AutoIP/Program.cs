/*
 * Keeps a Remote NDIS modem adapter fixed at one static IPv4 address. Main first touches the
 * SingleProcess singleton, which kills the process if another copy already holds its named mutex.
 * It then loops forever, calling SetIPAddress every three seconds. SetIPAddress scans WMI adapter
 * configurations and reapplies the address from the shared static arrays whenever the adapter's
 * IPv4 address differs from tc_ip.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Management;

using System.Threading;

namespace AutoIP
{
    class Program
    {
        //移远通信模组虚拟网卡IP段分类
        /*
        * IP ADDRESS
        * 192.168.225.x   5.745 TD移远模组
        * 192.168.42.x    12.279 HSUSB HSPA+移远模组
        * 192.168.10.x    7.254 USB GSM/GPRS移远模组
        * 192.168.4.x     RS232 GSM/GPRS移远模组  各类型M10模组
        * 192.168.49.x    32.271 HSUSB LTE移远模组  各类型M10模组
        * 192.168.50.x    32.273 HSUSB LTE移远模组  各类型M10模组
        * 192.168.59.x    32.273 HSUSB LTE移远模组  各类型M10模组
        */        
        private static string tc_ip = "192.168.42.105";    //DHCP唯一IP       
        private static string[] ip = new string[] { tc_ip };

        /// <summary>
        /// EnableStatic pairs masks with addresses by index, so this array needs one entry per
        /// address.
        /// </summary>
        private static string[] submask = new string[] { "255.255.255.0" };            

        public void Init()
        {
            return;
        }

        private void SetIPTimeOut(object sender, ElapsedEventArgs e)
        {
            SetIPAddress(ip, submask);
        }

        /// 启用设备为静态IP  
        /// ip地址  
        /// 子网掩码  
        public static void SetIPAddress(string[] ip, string[] submask)
        {
            using ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            using ManagementObjectCollection moc = mc.GetInstances();
            ManagementBaseObject inPar = null;

            foreach (ManagementObject mo in moc)
            {
                if (mo["Caption"].ToString().Contains("Remote NDIS based Internet Sharing Device") && (bool)mo["IPEnabled"])
                {
                    string[] ipAddresses = mo["IPAddress"] as string[];
                    string ipFindStr = null;
                    for (int i = 0; i < ipAddresses.Length; i++)
                    {
                        IPAddress ipd;
                        if (IPAddress.TryParse(ipAddresses[i], out ipd) && ipd.AddressFamily == AddressFamily.InterNetwork)//IPV4
                        {
                            ipFindStr = ipAddresses[i];
                        }
                    }

                    // A null result means the adapter has no IPv4 address yet, which also triggers
                    // a reapply.
                    if (ipFindStr == null || ipFindStr != tc_ip)
                    { // IP改变
                        if (ip != null && submask != null)
                        {
                            inPar = mo.GetMethodParameters("EnableStatic");
                            inPar["IPAddress"] = ip; 
                            inPar["SubnetMask"] = submask;
                            mo.InvokeMethod("EnableStatic", inPar, null);
                        }
                    }
                }
                mo.Dispose();
            }
        }

        static void Main(string[] args)
        {
            Program setip = new Program();
            // Reading the static field runs the constructor, which ends this process when another
            // instance owns the mutex.
            SingleProcess singleProcess = SingleProcess.singleProcess;

            setip.Init();

            while (true)
            {
                SetIPAddress(ip, submask);
                // Sets the 3000 ms polling interval, so a changed address is reapplied within
                // about three seconds.
                Thread.Sleep(3000);
            }
        }
    }
}
