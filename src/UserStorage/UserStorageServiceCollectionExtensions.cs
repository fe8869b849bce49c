/*
 * Registers password hashing, user serialization and file user storage as singletons with TryAdd,
 * so an earlier registration of any of the three interfaces is kept.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Obrevik.DataServer.UserStorage
{
    public static class UserStorageServiceCollectionExtensions
    {
        public static IServiceCollection AddUserStorage(this IServiceCollection services)
        {
            services.TryAddSingleton<IPasswordHashingService, PasswordHashingService>();
            services.TryAddSingleton<ISerializationService, SerializationService>();
            services.TryAddSingleton<IUserStorage, FileUserStorage>();
            return services;
        }
    }
}
