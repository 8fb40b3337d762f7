/*
 * Data classes with only public fields, shaped like server replies: a directory reply holding
 * servers, a me reply wrapping the user with link and readiness flags, and a join grant.
 * JavaScriptSerializer, imported here, fills public fields by matching their names to JSON keys.
 */
using System.Web.Script.Serialization;

namespace ZalleZa
{
    public class Server
    {
        public string id;
        public string name;
        public string game;
        public string mode;
        public string description;
        public string bannerUrl;
        public string iconUrl;
        public string discordUrl;
        public string ownerLabel;
        public string region;
        public string endpoint;
        public string loadingVideoUrl;
        public string loadingMediaUrl;
        public string vimpEndpoint;
        public string vimpVersion;
        public string ip;
        /// <summary>
        /// If a reply leaves out a field, JavaScriptSerializer leaves it at its default, so these
        /// arrays can be null and the numbers zero.
        /// </summary>
        public string[] tags;
        public string[] resources;
        public int capacity;
        public int players;
        public int boosts;
        public bool online;
        public bool favorite;
        public bool owned;
        public long recent;
    }

    public class UserInfo
    {
        public string id;
        public string name;
        public string email;
        public string steamId;
        public string steamName;
        public string discordId;
        public string discordName;
        public bool steamLinked;
        public bool discordLinked;
        public bool readyToPlay;
    }

    public class MeReply
    {
        /// <summary>
        /// The user's details come nested under a user key, not at the top level of the reply.
        /// </summary>
        public UserInfo user;
    }

    public class DirectoryReply
    {
        /// <summary>
        /// An empty directory gives an empty array, but a missing key leaves this null.
        /// </summary>
        public Server[] servers;
    }

    public class Grant
    {
        public string token;
        public string name;
        public string code;
        public string url;
        public string ticket;
        public string game;
        public int version;
        public bool pending;
    }

    public class SixIdReply
    {
        public bool? authenticated;
        public string sixId;
    }

    public class ArenaReply
    {
        public string activeId;
    }

    public class AuditGame
    {
        public string exe;
    }

    public class AuditReply
    {
        /// <summary>
        /// Null when the reply leaves it out, which callers treat like false.
        /// </summary>
        public bool? ok;
        public AuditGame game;
    }
}
