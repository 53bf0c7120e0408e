// Stand-in for the maker's cloud API clients (sign-in, identity service and licence server) and
// their models. Sign-in is a plain stand-in that signs in the local user of this machine and
// answers for that user; it opens no browser and reaches no host. The licence server's stand-in
// always refuses. Only the members the wizard calls are here.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AMTANGEE.Cloud.BaseApiClient;
using AMTANGEE.Cloud.IdentityService.Models;

namespace AMTANGEE.Cloud.BaseApiClient
{
    public class TokenContainer
    {
        public Guid? UserGuid { get; set; }
    }

    public class BaseGenericResponse<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}

namespace AMTANGEE.Cloud.IdentityModel
{
    public class Client
    {
        public Client(string authority, string clientId, string clientName, string clientSecret)
        {
        }

        /// <summary>The local user, with a Guid that is the same on every run for the same name.</summary>
        internal static Guid LocalUserGuid
        {
            get
            {
                using (var md5 = MD5.Create())
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserDomainName + "\\" + Environment.UserName)));
            }
        }

        public Task<TokenContainer> DoLoginWithSystemBrowserAsync()
        {
            return Task.FromResult(new TokenContainer { UserGuid = LocalUserGuid });
        }
    }
}

namespace AMTANGEE.Cloud.IdentityService
{
    public class Client
    {
        public Client(IdentityModel.Client auth, string basePath, string subPath)
        {
        }

        /// <summary>The local user belongs to no company.</summary>
        public BaseGenericResponse<List<Company>> GetCompanies()
        {
            return new BaseGenericResponse<List<Company>> { Success = true, Data = new List<Company>() };
        }

        public BaseGenericResponse<CloudUser> GetUser(Guid userGuid)
        {
            if (userGuid != IdentityModel.Client.LocalUserGuid)
                return new BaseGenericResponse<CloudUser> { Success = false, Message = "Unknown user" };
            return new BaseGenericResponse<CloudUser> { Success = true, Data = new CloudUser { Username = Environment.UserName, Displayname = Environment.UserName } };
        }
    }
}

namespace AMTANGEE.Cloud.IdentityService.Models
{
    public class Company
    {
        public string Name { get; set; }
        public Guid Contact { get; set; }
    }

    public class CloudUser
    {
        public string Displayname { get; set; }
        public string Username { get; set; }
    }
}

namespace AMTANGEE.Cloud.LicenseService
{
    /// <summary>The licence server's stand-in: it refuses every request.</summary>
    public class Client
    {
        private const string Refused = "The licence server is not available.";

        public Client(IdentityModel.Client auth, string basePath, string subPath)
        {
        }

        public BaseGenericResponse<List<Models.License>> GetLicenses(Guid contact, object filter)
        {
            return new BaseGenericResponse<List<Models.License>> { Success = false, Message = Refused };
        }

        public BaseGenericResponse<byte[]> GetLicenseFile(Guid licenseGuid)
        {
            return new BaseGenericResponse<byte[]> { Success = false, Message = Refused };
        }

        public BaseGenericResponse<object> SetLicenseLocation(Guid licenseGuid, Guid locationGuid, object extra)
        {
            return new BaseGenericResponse<object> { Success = false, Message = Refused };
        }
    }
}

namespace AMTANGEE.Cloud.LicenseService.Models
{
    public enum Products
    {
        MobileForNotebooksPro,
        MobileForNotebooksStd
    }

    public class License
    {
        public string Product { get; set; }
        public Products ProductType { get; set; }
        public string Version { get; set; }
        public int UsersMobile { get; set; }
        public int UsersImap { get; set; }
        public int UsersEmailArchive { get; set; }
        public int UsersWebclient { get; set; }
        public string CustomerGroupname { get; set; }
        public string CustomerDisplayname { get; set; }
        public DateTime? ValidUntil { get; set; }
        public Guid? ImportedAtLocation { get; set; }
        public Guid LicenseGuid { get; set; }
    }
}
