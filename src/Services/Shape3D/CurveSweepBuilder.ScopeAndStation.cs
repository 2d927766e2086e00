/*
 * Turns PowerPoint screen updating off while a sweep is built and puts the earlier setting back on
 * Dispose, which still runs after an exception when the scope sits in a using block. SweepStation
 * is an immutable value holding a position, a depth and a scale percent.
 */
using System;

namespace EVNERIA.Services.Shape3D
{
    internal static partial class CurveSweepBuilder
    {
        #region 收尾：callback 報錯時恢復 ScreenUpdating

        private sealed partial class SweepBuildScope : IDisposable
        {
            /// <summary>
            /// Any failure here is swallowed. The read and the write must both succeed before
            /// _hadScreenUpdating is set; otherwise Dispose leaves the setting alone.
            /// </summary>
            internal SweepBuildScope(Microsoft.Office.Interop.PowerPoint.Application app)
            {
                _app = app;
                _hadScreenUpdating = false;
                _prevScreenUpdating = true;
                try
                {
                    if (_app != null)
                    {
                        dynamic dynApp = _app;
                        _prevScreenUpdating = (bool)dynApp.ScreenUpdating;
                        dynApp.ScreenUpdating = false;
                        _hadScreenUpdating = true;
                    }
                }
                catch { /* ignore */ }
            }

            public void Dispose()
            {
                // Repeat calls return early, so the saved value is written back at most once.
                if (_disposed) return;
                _disposed = true;
                if (!_hadScreenUpdating) return;
                try
                {
                    ((dynamic)_app).ScreenUpdating = _prevScreenUpdating;
                }
                catch { /* ignore */ }
            }
        }

        #endregion

        internal readonly struct SweepStation
        {
            internal SweepStation(float position01, float depthPt, float scalePercent)
            {
                Position01 = position01;
                DepthPt = depthPt;
                ScalePercent = scalePercent;
            }

            internal float Position01 { get; }
            internal float DepthPt { get; }
            internal float ScalePercent { get; }
        }
    }
}
