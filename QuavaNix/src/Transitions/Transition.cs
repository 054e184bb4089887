using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Transitions
{
    /// <summary>
    /// How far a transition has got: maps the time elapsed to the share of the way done.
    /// </summary>
    public interface ITransitionType
    {
        /// <summary>
        /// The share of the way done (0..1) after nElapsedMs, and whether the time is up.
        /// </summary>
        void onTimer(int nElapsedMs, out double dPercentage, out bool bCompleted);
    }

    /// <summary>
    /// Moves at a steady pace over the time given.
    /// </summary>
    public class TransitionType_Linear : ITransitionType
    {
        private readonly double _dDuration;

        public TransitionType_Linear(int nDurationMs)
        {
            _dDuration = Math.Max(1, nDurationMs);
        }

        public void onTimer(int nElapsedMs, out double dPercentage, out bool bCompleted)
        {
            dPercentage = Math.Min(1.0, nElapsedMs / _dDuration);
            bCompleted = nElapsedMs >= _dDuration;
        }
    }

    /// <summary>
    /// Speeds up over the first half of the time given and slows down over the second.
    /// </summary>
    public class TransitionType_EaseInEaseOut : ITransitionType
    {
        private readonly double _dDuration;

        public TransitionType_EaseInEaseOut(int nDurationMs)
        {
            _dDuration = Math.Max(1, nDurationMs);
        }

        public void onTimer(int nElapsedMs, out double dPercentage, out bool bCompleted)
        {
            double dTime = Math.Min(1.0, nElapsedMs / _dDuration);
            dPercentage = dTime < 0.5 ? 2 * dTime * dTime : 1 - 2 * (1 - dTime) * (1 - dTime);
            bCompleted = nElapsedMs >= _dDuration;
        }
    }

    /// <summary>
    /// Moves properties of objects (a control's Left, Width, Height...) from their value now to
    /// a target over the time its ITransitionType gives. Controls are set on their own thread.
    /// </summary>
    public class Transition
    {
        #region Members

        public class Args : EventArgs
        {
        }

        private class TransitionedProperty
        {
            public object oTarget;
            public PropertyInfo oProperty;
            public double dStart;
            public double dEnd;
        }

        private const int TIMER_INTERVAL_MS = 15;

        private readonly ITransitionType _oType;
        private readonly List<TransitionedProperty> _lstProperties = new List<TransitionedProperty>();
        private readonly object _lock = new object();
        private System.Threading.Timer _oTimer;
        private DateTime _dtStart;
        private bool _bCompleted;

        public event EventHandler<Args> TransitionCompletedEvent;

        #endregion

        public Transition(ITransitionType oType)
        {
            _oType = oType;
        }

        /// <summary>
        /// Moves the property sProperty of oTarget to oDestination when the transition runs.
        /// </summary>
        public void add(object oTarget, string sProperty, object oDestination)
        {
            PropertyInfo oProperty = oTarget.GetType().GetProperty(sProperty);
            _lstProperties.Add(new TransitionedProperty
            {
                oTarget = oTarget,
                oProperty = oProperty,
                dEnd = Convert.ToDouble(oDestination)
            });
        }

        public void run()
        {
            foreach (TransitionedProperty oItem in _lstProperties)
            {
                oItem.dStart = Convert.ToDouble(GetValue(oItem));
            }
            _dtStart = DateTime.Now;
            _oTimer = new System.Threading.Timer(OnTimer, null, 0, TIMER_INTERVAL_MS);
        }

        private void OnTimer(object oState)
        {
            double dPercentage;
            bool bCompleted;
            lock (_lock)
            {
                if (_bCompleted)
                {
                    return;
                }
                _oType.onTimer((int)(DateTime.Now - _dtStart).TotalMilliseconds, out dPercentage, out bCompleted);
                if (bCompleted)
                {
                    _bCompleted = true;
                    _oTimer.Dispose();
                    dPercentage = 1.0;
                }
            }
            foreach (TransitionedProperty oItem in _lstProperties)
            {
                SetValue(oItem, oItem.dStart + (oItem.dEnd - oItem.dStart) * dPercentage);
            }
            if (bCompleted && TransitionCompletedEvent != null)
            {
                // Raised on the first control's thread, after its last value was set.
                Invoke(_lstProperties.Count > 0 ? _lstProperties[0].oTarget : null, () => TransitionCompletedEvent(this, new Args()));
            }
        }

        private object GetValue(TransitionedProperty oItem)
        {
            object oValue = null;
            Invoke(oItem.oTarget, () => oValue = oItem.oProperty.GetValue(oItem.oTarget, null), true);
            return oValue;
        }

        private void SetValue(TransitionedProperty oItem, double dValue)
        {
            object oValue = Convert.ChangeType(oItem.oProperty.PropertyType == typeof(int) ? Math.Round(dValue) : dValue, oItem.oProperty.PropertyType);
            Invoke(oItem.oTarget, () => oItem.oProperty.SetValue(oItem.oTarget, oValue, null));
        }

        /// <summary>
        /// Runs the action on the target's thread when it is a control that asks for it.
        /// </summary>
        private static void Invoke(object oTarget, Action oAction, bool bWait = false)
        {
            ISynchronizeInvoke oSync = oTarget as ISynchronizeInvoke;
            System.Windows.Forms.Control oControl = oTarget as System.Windows.Forms.Control;
            if (oSync != null && oSync.InvokeRequired && (oControl == null || (oControl.IsHandleCreated && !oControl.IsDisposed)))
            {
                try
                {
                    if (bWait)
                    {
                        oSync.Invoke(oAction, null);
                    }
                    else
                    {
                        oSync.BeginInvoke(oAction, null);
                    }
                }
                catch (Exception)
                {
                }
                return;
            }
            if (oControl != null && oControl.IsDisposed)
            {
                return;
            }
            oAction();
        }
    }
}
