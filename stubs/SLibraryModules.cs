// Stand-ins for the larger program's reader-card and security modules of the library system (other
// modules, backed by their own database), and for the stock-warehouse module that holds the
// libraries: only the members that this repository calls, over the shared InMemoryStore.
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.Stubs;

namespace GALREVAN.SLibrary.Enums
{
    public enum UserCardStatusEnum
    {
        registration
    }
}

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Models
{
    public class UserCardRequestModel
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Street { get; set; }
        public string? PhoneNumber { get; set; }
        public DateTime? Birthday { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? ExpiredDate { get; set; }
        public int CardStatus { get; set; }
        public ObjectT? DepartmentGroup { get; set; }
        public ObjectT? GroupType { get; set; }
        public Guid? UserId { get; set; }
        public string? AccountUserName { get; set; }
        public decimal AccountCreationFee { get; set; }
        public string? AccountCreationFeeStatus { get; set; }
        public bool IsAccountCreationFeePaid { get; set; }
        public List<MetaField> MetadataContentObjs { get; set; } = new();
    }
}

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard
{
    public interface IUserCardServices
    {
        Task SaveAsync(Guid applicationId, UserCardRequestModel request, RequestUser actor);
    }

    /// <summary>A saved card replaces the one with its id, and is a contact found by code and id.</summary>
    public class UserCardServices(InMemoryStore store) : IUserCardServices
    {
        public Task SaveAsync(Guid applicationId, UserCardRequestModel request, RequestUser actor)
        {
            lock (store)
            {
                store.Cards.RemoveAll(x => x.Id == request.Id);
                store.Cards.Add(request);
                store.Partners.RemoveAll(x => x.Id == request.Id);
                store.Partners.Add(new ResPartnerModel { Id = request.Id, Code = request.Code });
            }

            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel
{
    public class RegistrationPasswordValidationContext
    {
        public Guid ApplicationId { get; set; }
        public Guid ActorId { get; set; }
        public string Password { get; set; } = string.Empty;
        public string? UserName { get; set; }
    }

    public class PasswordValidationResult
    {
        public bool IsValid { get; set; }
    }
}

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator
{
    public interface IRegistrationPasswordValidator
    {
        Task<PasswordValidationResult> ValidateAsync(RegistrationPasswordValidationContext context, CancellationToken cancellationToken);
    }

    /// <summary>The policy: at least 8 characters, a letter and a digit, and not holding the user name.</summary>
    public class RegistrationPasswordValidator : IRegistrationPasswordValidator
    {
        public Task<PasswordValidationResult> ValidateAsync(RegistrationPasswordValidationContext context, CancellationToken cancellationToken)
        {
            var password = context.Password;
            var valid = password.Length >= 8 && password.Any(char.IsLetter) && password.Any(char.IsDigit)
                && (string.IsNullOrEmpty(context.UserName) || !password.Contains(context.UserName, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(new PasswordValidationResult { IsValid = valid });
        }
    }
}

namespace GALREVAN.SWarehouse.Entities
{
    /// <summary>A warehouse; a library is one of Type "library-info".</summary>
    public class StockWarehouse
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockWarehouse
{
    public interface IStockWarehouseService
    {
        Task<Entities.StockWarehouse?> FindAsync(Guid applicationId, Guid id);
    }

    public class StockWarehouseService(InMemoryStore store) : IStockWarehouseService
    {
        public Task<Entities.StockWarehouse?> FindAsync(Guid applicationId, Guid id) =>
            Task.FromResult(store.Libraries.FirstOrDefault(x => x.Id == id));
    }
}
