// A window that can be used as owner and whose UI thread can be invoked (ParentWindow, SplashScreen.SplashStatus).
using System;
using System.Threading.Tasks;

namespace TorroNix
{
    public interface IWindow
    {
        IntPtr Handle { get; }
        bool InvokeRequired { get; }
        void Invoke(Action action);
        T Invoke<T>(Func<T> action);
        Task InvokeAsync(Action action);
        Task<T> InvokeAsync<T>(Func<T> action);
    }
}
