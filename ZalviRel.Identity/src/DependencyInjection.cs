/*
 * Registers the identity services in a service collection, either from the "Supabase"
 * configuration section or from options built by the caller. The configuration overload gets its
 * options from ReadOptions and passes them to the options overload. That overload registers the
 * options, the IIdentityProvider implementation and the consent client as singletons.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using ZalviRel.Core.Configuration;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Identity.Consent;
using ZalviRel.Identity.Providers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Identity;

/// <summary>Registration of the identity provider.</summary>
public static class DependencyInjection
{
   /// <summary>Registers the identity provider bound from <c>Supabase</c>.</summary>
   public static IServiceCollection AddIdentityProvider(this IServiceCollection services,
      IConfiguration configuration)
   {
      ArgumentNullException.ThrowIfNull(configuration);
      // ReadOptions returns the result of Validate, so only validated options reach the
      // registration overload on this path.
      return services.AddIdentityProvider(ReadOptions(configuration));
   }

   /// <summary>Registers the identity provider with explicit options.</summary>
   public static IServiceCollection AddIdentityProvider(this IServiceCollection services,
      SupabaseOptions options)
   {
      ArgumentNullException.ThrowIfNull(services);
      ArgumentNullException.ThrowIfNull(options);

      // A single registered instance means SupabaseIdentityProvider's constructor receives these
      // same options every time it is resolved.
      services.AddSingleton(options);

      services.AddSingleton<IIdentityProvider, SupabaseIdentityProvider>();

      services.AddSingleton<OAuthConsentClient>();

      return services;
   }

   /// <summary>Reads and validates the <c>Supabase</c> section.</summary>
   public static SupabaseOptions ReadOptions(IConfiguration configuration)
   {
      ArgumentNullException.ThrowIfNull(configuration);
      // Get returns null when the section is absent, so a default SupabaseOptions is built instead
      // and still goes through Validate below.
      var options = configuration.GetSection("Supabase").Get<SupabaseOptions>()
         ?? new SupabaseOptions();
      return options.Validate();
   }
}
