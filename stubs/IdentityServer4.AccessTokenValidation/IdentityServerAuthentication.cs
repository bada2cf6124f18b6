// Stand-in for the unserved IdentityServer4.AccessTokenValidation package; hands on to JwtBearer.
using IdentityServer4.AccessTokenValidation;
using Microsoft.AspNetCore.Authentication;

namespace IdentityServer4.AccessTokenValidation
{
    public class IdentityServerAuthenticationOptions
    {
        public string Authority { get; set; }
        public string ApiName { get; set; }
        public bool RequireHttpsMetadata { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class IdentityServerAuthenticationExtensions
    {
        public static AuthenticationBuilder AddIdentityServerAuthentication(this AuthenticationBuilder builder, Action<IdentityServerAuthenticationOptions> configureOptions)
        {
            // This stub validates only JWTs, while the real package can also check reference
            // tokens through introspection.
            return builder.AddJwtBearer("Bearer", o =>
            {
                var options = new IdentityServerAuthenticationOptions();
                configureOptions(options);

                o.Authority = options.Authority;
                o.Audience = options.ApiName;
                o.RequireHttpsMetadata = options.RequireHttpsMetadata;
            });
        }
    }
}
