// Stand-in for GALREVAN.Identity, the larger program's identity module (sign-in and accounts, backed
// by its own database): only the members that this repository calls, over the shared InMemoryStore.
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Stubs;

namespace GALREVAN.Identity.Entities.Enums
{
    public enum UserTypeEnum
    {
        Reader
    }
}

namespace GALREVAN.Identity.DB.Entities
{
    public class IdmUser
    {
        public Guid Id { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels
{
    public class UserCreateModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Name { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string? Password { get; set; }
        public bool IsActive { get; set; }
        public UserTypeEnum TypeObj { get; set; }
    }
}

namespace GALREVAN.Identity.Business
{
    public interface IUserService
    {
        Task<bool> IsUsernameAvailability(Guid applicationId, string userName);
        Task<IdmUser?> FindAsync(Guid applicationId, Guid id);
        Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser actor);
    }

    /// <summary>A created user keeps the id it was given, and its user name is taken from then on.</summary>
    public class UserService(InMemoryStore store) : IUserService
    {
        public Task<bool> IsUsernameAvailability(Guid applicationId, string userName)
        {
            lock (store)
            {
                return Task.FromResult(!store.Users.Any(x => string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase)));
            }
        }

        public Task<IdmUser?> FindAsync(Guid applicationId, Guid id)
        {
            lock (store)
            {
                return Task.FromResult(store.Users.Any(x => x.Id == id) ? new IdmUser { Id = id } : null);
            }
        }

        public Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser actor)
        {
            lock (store)
            {
                if (store.Users.Any(x => x.Id == model.Id || string.Equals(x.UserName, model.UserName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("The user already exists.");
                }

                store.Users.Add(model);
                return Task.FromResult(new IdmUser { Id = model.Id });
            }
        }
    }
}
