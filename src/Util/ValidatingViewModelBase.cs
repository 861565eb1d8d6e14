using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Belroto.Audit.Usage.Util;

/// <summary>
/// A view-model whose properties are checked by validation rules; the errors show on the bound fields.
/// </summary>
public abstract class ValidatingViewModelBase : ViewModelBase, INotifyDataErrorInfo
{
    private readonly Dictionary<string, List<ValidationRule>> validators = [];
    private readonly Dictionary<string, List<string>> errors = [];

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Empty lists are never stored, so this is true only while some property has a message.
    /// </summary>
    public bool HasErrors => errors.Count > 0;

    public IEnumerable GetErrors(string? propertyName)
    {
        // Null looks up "", and an unknown property gives an empty sequence.
        return errors.GetValueOrDefault(propertyName ?? "") ?? [];
    }

    protected void AddValidator(string propertyName, ValidationRule rule)
    {
        if (!validators.TryGetValue(propertyName, out var rules))
        {
            validators[propertyName] = rules = [];
        }
        rules.Add(rule);
    }

    /// <summary>
    /// Checks a property's new value against its rules.
    /// </summary>
    protected void ValidateProperty(object? value, [CallerMemberName] string propertyName = "")
    {
        // Every rule runs, and all failing messages are kept in rule order. A null ErrorContent
        // becomes "".
        var messages = validators.GetValueOrDefault(propertyName, [])
            .Select(rule => rule.Validate(value, CultureInfo.CurrentCulture))
            .Where(result => !result.IsValid)
            .Select(result => result.ErrorContent?.ToString() ?? "")
            .ToList();
        if (messages.Count > 0)
        {
            errors[propertyName] = messages;
        }
        else if (!errors.Remove(propertyName))
        {
            return;
        }
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        OnPropertyChanged(nameof(HasErrors));
    }

    /// <summary>
    /// Checks every property that has rules, with its current value.
    /// </summary>
    public void EnsureValidated()
    {
        foreach (var propertyName in validators.Keys)
        {
            // Properties are found by the key among public instance ones. A key with no such
            // property is validated as null.
            ValidateProperty(GetType().GetProperty(propertyName)?.GetValue(this), propertyName);
        }
    }

    /// <summary>
    /// Checks every property; true when none has errors.
    /// </summary>
    public bool Validate()
    {
        EnsureValidated();
        return !HasErrors;
    }
}

/// <summary>
/// A value must be given.
/// </summary>
public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        // Whitespace counts as missing. Non-strings are judged by their ToString text.
        return string.IsNullOrWhiteSpace(value?.ToString()) ? new ValidationResult(false, "A value is required.") : ValidationResult.ValidResult;
    }
}
