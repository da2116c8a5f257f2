namespace PrivaLor
{
    partial class ZalriNex
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
        /// eventLog1 writes to the Application log, eventLog2 to the RallaNex log; eventLogListener
        /// reads the System log for the Kernel-Power suspend/resume entries.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            this.eventLog2 = new System.Diagnostics.EventLog();
            this.eventLogListener = new System.Diagnostics.EventLog();
            this.timer = new System.Timers.Timer();
            this.pcinfoTimer = new System.Timers.Timer();
            this.locSensorTimer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLogListener)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pcinfoTimer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.locSensorTimer)).BeginInit();
            // 
            // eventLog1
            // 
            this.eventLog1.Log = "Application";
            this.eventLog1.Source = "ZalriNex";
            // 
            // eventLog2
            // 
            this.eventLog2.Log = "RallaNex";
            this.eventLog2.Source = "RallaNex";
            // 
            // eventLogListener
            // 
            this.eventLogListener.Log = "System";
            this.eventLogListener.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(this.OnEntryWritten);
            // 
            // timer
            // 
            this.timer.Interval = 3000D;
            this.timer.AutoReset = false;
            // 
            // pcinfoTimer
            // 
            this.pcinfoTimer.Interval = 60000D;
            // 
            // locSensorTimer
            // 
            this.locSensorTimer.Interval = 10000D;
            this.locSensorTimer.AutoReset = false;
            // 
            // ZalriNex
            // 
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "ZalriNex";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLogListener)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pcinfoTimer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.locSensorTimer)).EndInit();

        }

        #endregion

        private System.Diagnostics.EventLog eventLog1;
        private System.Diagnostics.EventLog eventLog2;
        private System.Diagnostics.EventLog eventLogListener;
        private System.Timers.Timer timer;
        private System.Timers.Timer pcinfoTimer;
        private System.Timers.Timer locSensorTimer;
    }
}
