/*
 * Validation rules for the add-address view model: every listed address field plus Country and
 * State must be non-empty, Email must also be well-formed, and the postal code must be 4 or 5
 * characters long.
 */
using FluentValidation;

namespace PrisaRo.Modules.AddAddress
{
    public class AddAddressValidation : AbstractValidator<AddAddressViewModel>
    {
        public AddAddressValidation()
        {
            RuleFor(x => x.Adresse.Email).NotEmpty().EmailAddress(FluentValidation.Validators.EmailValidationMode.AspNetCoreCompatible);
            RuleFor(x => x.Adresse.Anrede).NotEmpty();
            RuleFor(x => x.Adresse.Name).NotEmpty();
            RuleFor(x => x.Adresse.Name2).NotEmpty();
            RuleFor(x => x.Adresse.Strasse).NotEmpty();
            RuleFor(x => x.Adresse.Ort).NotEmpty();
            RuleFor(x => x.Adresse.PLZ).NotEmpty().MinimumLength(4).MaximumLength(5);
            RuleFor(x => x.Adresse.Tel1).NotEmpty();
            RuleFor(x => x.Country).NotEmpty();
            RuleFor(x => x.State).NotEmpty();
        }
    }
}
