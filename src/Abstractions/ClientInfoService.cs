/*
 * Keeps a thread-safe registry of connected clients keyed by id, creating each entry on its first
 * lookup and announcing it through ClientAdded. The update methods go through GetClientInfo, so
 * updating an unknown id first creates it and raises ClientAdded, then sets the fields and raises
 * ClientChanged. GetHttpContextClientId is a separate static helper that pulls a client id out of
 * an HTTP request.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    public class ClientChangedEventArgs : EventArgs
    {
        public ClientInfo Info { get; }
        public ClientChangedEventArgs(ClientInfo info)
        {
            Info = info;
        }
    }
    public class ClientInfo
    {
        public string Id { get; }
        public string Type { get; }

        public string? IP { get; internal set; }

        public string? LoginUser { get; internal set; }

        public string? LoginUserRole { get; internal set; }

        public DateTime? LastLoginTime { get; internal set; }

        public ClientInfo(string id, string type)
        {
            Id = id;
            Type = type;
        }
    }
    public class ClientInfoService
    {
        private readonly ConcurrentDictionary<string, ClientInfo> _clientInfos;

        public event EventHandler<ClientChangedEventArgs>? ClientAdded;
        public event EventHandler<ClientChangedEventArgs>? ClientChanged;
        public ClientInfoService()
        {
            _clientInfos = new ConcurrentDictionary<string, ClientInfo>();
        }
        /// <summary>
        /// Type comes from the text before the first underscore: "desktop_7" gives "Desktop" and
        /// "browser_7" gives "Web". Any other prefix is kept as it is, so "kiosk_7" gives "kiosk",
        /// and an id with no underscore, such as "kiosk", is used whole.
        /// </summary>
        public ClientInfo GetClientInfo(string id)
        {
            if (_clientInfos.TryGetValue(id, out var info))
                return info;

            var prefix = id.Split('_')[0];
            var type = prefix switch
            {
                "desktop" => "Desktop",
                "browser" => "Web",
                _ => prefix
            };
            var newInfo = new ClientInfo(id, type);
            // On a race the first stored entry stays, and only the caller that stored it raises
            // ClientAdded.
            var stored = _clientInfos.GetOrAdd(id, newInfo);
            if (ReferenceEquals(stored, newInfo))
                RaiseClientAdded(newInfo);
            return stored;
        }
        /// <summary>
        /// Returns a snapshot copy, so entries added later do not appear in the returned array.
        /// </summary>
        public ClientInfo[] GetAllClientInfo()
        {
            return _clientInfos.Values.ToArray();
        }

        public void UpdateClientIP(string id, string ip)
        {
            var info = GetClientInfo(id);
            info.IP = ip;
            // The change event fires after the field is set, synchronously on the calling thread.
            RaiseClientChanged(info);
        }

        public void UpdateClientLogin(string id, string user, string userRole)
        {
            var info = GetClientInfo(id);
            info.LoginUser = user;
            info.LoginUserRole = userRole;
            // Stamped with local time, not UTC.
            info.LastLoginTime = DateTime.Now;
            RaiseClientChanged(info);
        }

        /// <summary>
        /// Checks three places in order: the clientId query parameter, the X-Client-Id header and
        /// the clientId cookie. The query value is returned whenever the key is present, while a
        /// blank header or cookie is skipped. Null means no id was found.
        /// </summary>
        public static string? GetHttpContextClientId(HttpContext context)
        {
            if (context.Request.QueryString.HasValue && context.Request.Query.ContainsKey("clientId"))
            {
                return context.Request.Query["clientId"];
            }

            if (context.Request.Headers.TryGetValue("X-Client-Id", out var clientId) &&
                !string.IsNullOrWhiteSpace(clientId))
            {
                return clientId;
            }

            if (context.Request.Cookies.TryGetValue("clientId", out var cookie) &&
                !string.IsNullOrWhiteSpace(cookie))
            {
                return cookie;
            }

            return null;
        }

        private void RaiseClientAdded(ClientInfo info)
        {
            ClientAdded?.Invoke(this, new ClientChangedEventArgs(info));
        }

        private void RaiseClientChanged(ClientInfo info)
        {
            ClientChanged?.Invoke(this, new ClientChangedEventArgs(info));
        }
    }
}
