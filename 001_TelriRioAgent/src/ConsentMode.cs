using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelriRio.Agent
{
    public enum ConsentMode { Pin, Ask }

    public interface IHostUi
    {
        // True = accept.
        Task<bool> AskAsync(string who, CancellationToken ct);
        // owner is opaque — only the UI ever compares it.
        void ShowBanner(object owner, string who);
        /// <summary>
        /// Pass the same owner object that was given to ShowBanner.
        /// </summary>
        void HideBanner(object owner);
        bool BannerVisible { get; }
    }
}
