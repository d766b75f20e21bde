/*
 * Runs as a Windows service that, on start, creates one authentication handler and starts two
 * background threads. One thread builds a sender with that handler and runs its work, and the
 * other builds a receiver and runs its work. Stopping the service stops the listeners those two
 * objects expose and ignores any exception this raises.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Untitled.Core.Classes;


namespace Untitled
{
    public class Service1 : ServiceBase
    {
        FileSenderClass fileSender;
        FileReceiverClass fileReceiver;
        Thread SendFilesandFolders;
        Thread ReceiveFilesandFolders;
        AuthenticationHandler authenticate;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public Service1()
        {
            // InitializeComponent sets ServiceName to "Service1", so it must run before the next
            // line, whose name is the one that stays.
            InitializeComponent();
            ServiceName = "Droid Sync Manager";
            EventLog.Log = "Application";
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            CanStop = true;
            CanPauseAndContinue = false;
        }

        protected override void OnStart(string[] args)
        {
            authenticate = new AuthenticationHandler();
            SendFilesandFolders = new Thread(() =>
            {
               
                // The sender is created inside the thread, so OnStop can run while fileSender is
                // still null.
                fileSender = new FileSenderClass(authenticate);
                fileSender.StartWork();
            });
            SendFilesandFolders.Start();

            ReceiveFilesandFolders = new Thread(() =>
            {
                fileReceiver = new FileReceiverClass();
                fileReceiver.StartWork();
            });
            ReceiveFilesandFolders.Start();
        }

        protected override void OnStop()
        {
            // Stop listening for incoming connections.
            try
            {
                // Each null-conditional skips a Stop when the object or listener is still null;
                // the calls share one try, so one throwing Stop skips the ones after it.
                fileSender?.SecurityListener?.Stop();
                fileSender?.ServerListener?.Stop();
                fileSender?.tcp?.Stop();
                fileSender?.TcpFolderTransfer?.Stop();
                fileReceiver?.Receiver?.Stop();
            }
            catch (Exception) { 
            }
           
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
