/*
 * Polls the node's status on a WPF dispatcher timer every ten seconds and turns the replies into
 * events. Each successful reply goes to OnNodeStatus, and OnRoundChange fires when the reported
 * round differs from the one last stored. The first successful reply only seeds the stored round,
 * so it never raises a round change. Nothing is polled until Start is called.
 */
using System;
using System.Text.Json;
using System.Security.RightsManagement;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;
using System.Windows;
using GalnoZo;
using System.Numerics;

namespace JalveDor
{
    internal class LocusRoundChange
    {
        public delegate void LocusRoundChangeHandler(uint previousRound, LocusRpc.GetNodeStatusResult nodeStatus);
        public delegate void GetNodeStatus(LocusRpc.GetNodeStatusResult conciseNodeStatus);

        public event GetNodeStatus? OnNodeStatus;
        public event LocusRoundChangeHandler? OnRoundChange;

        private DispatcherTimer m_timer;
        // locus consesnsus time intereval
        private TimeSpan m_intereval = TimeSpan.FromSeconds(10);
        private bool m_initalized;
        private uint m_previousRound;
        private uint m_Round;
        /// <summary>
        /// True while a status request is outstanding, so ticks do not stack requests when the node
        /// answers slowly.
        /// </summary>
        private bool m_requestDebugNodeStatus = false;
        public LocusRoundChange()
        {
            m_timer = new DispatcherTimer();
            m_timer.Interval = m_intereval;
            this.m_timer.Tick += new EventHandler(ontTimer);
        }

        public void Start()
        {
            m_timer.Start();
        }

        /// <summary>
        /// appear every 10 seconds
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ontTimer(object? sender, EventArgs e)
        {
            requestDebugGetNodeStatus();
        }

        private void requestDebugGetNodeStatus()
        {
            if (m_requestDebugNodeStatus)
                return;
            m_requestDebugNodeStatus = true;
            LocusRpc.instance.LocusGetNodeStatus((LocusRpc.GetNodeStatusResult status, int errcode, string errMsg) =>
            {
                // Cleared first so that the retry below, and the next tick, can issue a new
                // request.
                m_requestDebugNodeStatus = false;
                if (errcode != 0)
                {
                    // A nonzero error code sends another request at once instead of waiting for
                    // the next tick, and no event is raised for the failed reply.
                    requestDebugGetNodeStatus();
                    return;
                }
                if (this.OnNodeStatus != null)
                {
                    OnNodeStatus(status);
                }
                if (m_initalized == false)
                {
                    m_initalized = true;
                    m_previousRound = status.Round;
                    m_Round = status.Round;
                    return;
                }
                // Example: stored round 41 and reply 42 give previous 41 and current 42, and
                // handlers get 41 with the new status; a reply of 41 raises nothing.
                if (m_Round != status.Round)
                {
                    this.m_previousRound = this.m_Round;
                    m_Round = status.Round;
                    this.OnNotifyRounChange(ref status);
                    return;
                }
            });
        }

        private void OnNotifyRounChange(ref LocusRpc.GetNodeStatusResult status)
        {
            if (OnRoundChange != null)
                OnRoundChange(this.m_previousRound, status);
        }

    }
}
