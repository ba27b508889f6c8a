/*
 * Polls the node's guest accounts (debug_getGuestsInfo) on a WPF dispatcher timer every ten
 * seconds and raises OnGuesetAdd when the list differs from the one last seen. The first
 * successful reply always raises it, so handlers start from the node's list. Failed replies are
 * skipped until the next tick. Nothing is polled until Statrt is called.
 */
using System;
using System.Windows.Threading;
using GalnoZo;

namespace JalveDor
{
    internal class LocusGuestAddAlarm
    {
        public delegate void LocusGuestAddHandler(LocusRpc.GetGuestInfoResult guestInfo);

        public event LocusGuestAddHandler? OnGuesetAdd;

        private DispatcherTimer m_timer;
        private TimeSpan m_intereval = TimeSpan.FromSeconds(10);
        // The last list seen, joined with commas; null until the first successful reply.
        private string? m_guestAccounts = null;
        /// <summary>
        /// True while a request is outstanding, so ticks do not stack requests.
        /// </summary>
        private bool m_requestGuestsInfo = false;

        public LocusGuestAddAlarm()
        {
            m_timer = new DispatcherTimer();
            m_timer.Interval = m_intereval;
            this.m_timer.Tick += new EventHandler(ontTimer);
        }

        public void Statrt()
        {
            m_timer.Start();
        }

        private void ontTimer(object? sender, EventArgs e)
        {
            requestGuestsInfo();
        }

        private void requestGuestsInfo()
        {
            if (m_requestGuestsInfo)
                return;
            m_requestGuestsInfo = true;
            LocusRpc.instance.debug_getGuestsInfo((LocusRpc.GetGuestInfoResult? guestInfo, int errcode, string? errMsg) =>
            {
                m_requestGuestsInfo = false;
                if (errcode != 0)
                {
                    return;
                }

                string accounts = guestInfo.Accounts == null ? string.Empty : string.Join(",", guestInfo.Accounts);
                if (accounts == m_guestAccounts)
                {
                    return;
                }
                m_guestAccounts = accounts;

                if (OnGuesetAdd != null)
                {
                    OnGuesetAdd(guestInfo);
                }
            });
        }
    }
}
