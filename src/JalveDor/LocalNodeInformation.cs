/*
 * Samples the resources of the local node on a WPF dispatcher timer every three seconds. The node
 * runs inside this process, so a sample is this process's CPU share (processor time used since the
 * last sample over the elapsed time of all cores), its working set, and the size of the node's
 * database folder test_db in the working directory. Each sample goes to OnNodeResourceUsage and
 * into a short history that getGraphData returns, oldest first. Nothing is sampled until Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;

namespace JalveDor
{
    internal class LocalNodeInformation
    {
        public delegate void NodeResourceUsageHandler(ResourceUsage usage);

        public event NodeResourceUsageHandler? OnNodeResourceUsage;

        private const string NODE_DB_PATH = "test_db";
        // 100 samples of 3 seconds: the last five minutes
        private const int MAX_HISTORY = 100;

        private DispatcherTimer m_timer;
        private TimeSpan m_intereval = TimeSpan.FromSeconds(3);
        private Queue<ResourceUsage> m_history = new Queue<ResourceUsage>();
        private TimeSpan m_lastProcessorTime;
        private DateTime m_lastSampleTime;

        public LocalNodeInformation()
        {
            m_timer = new DispatcherTimer();
            m_timer.Interval = m_intereval;
            this.m_timer.Tick += new EventHandler(ontTimer);
        }

        public void Start()
        {
            m_lastProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;
            m_lastSampleTime = DateTime.UtcNow;
            m_timer.Start();
        }

        public ResourceUsage[] getGraphData()
        {
            return m_history.ToArray();
        }

        private void ontTimer(object? sender, EventArgs e)
        {
            Process process = Process.GetCurrentProcess();
            TimeSpan processorTime = process.TotalProcessorTime;
            DateTime now = DateTime.UtcNow;

            // Example: 1.5 s of processor time over 3 s on 4 cores is 1.5 / 12 = 12.5%.
            double elapsedMs = (now - m_lastSampleTime).TotalMilliseconds * Environment.ProcessorCount;
            double cpu = 0;
            if (elapsedMs > 0)
            {
                cpu = (processorTime - m_lastProcessorTime).TotalMilliseconds / elapsedMs * 100;
            }
            m_lastProcessorTime = processorTime;
            m_lastSampleTime = now;

            ResourceUsage usage = new ResourceUsage();
            usage.ts = new DateTimeOffset(now).ToUnixTimeMilliseconds();
            usage.cpu = cpu;
            usage.memory = process.WorkingSet64;
            usage.storage = getFolderSize(Path.Combine(Environment.CurrentDirectory, NODE_DB_PATH));

            m_history.Enqueue(usage);
            if (m_history.Count > MAX_HISTORY)
            {
                m_history.Dequeue();
            }

            if (OnNodeResourceUsage != null)
            {
                OnNodeResourceUsage(usage);
            }
        }

        /// <summary>
        /// The total size of the files in the folder and all its subfolders; 0 when it does not exist.
        /// </summary>
        private static long getFolderSize(string path)
        {
            if (!Directory.Exists(path))
                return 0;

            long size = 0;
            EnumerationOptions options = new EnumerationOptions() { RecurseSubdirectories = true };
            foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", options))
            {
                size += file.Length;
            }
            return size;
        }
    }
}
