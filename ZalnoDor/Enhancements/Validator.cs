/*
 * Collects validation errors for a value by running a chain of validators and inline rules.
 * ValidationPipeline runs every IValidator in the order added, then every rule, and merges all
 * their errors into one ValidationResult. ValidateFailFast instead returns the first result that
 * has an error. FluentValidator wraps a private pipeline and calls the subclass's ConfigureRules
 * from its constructor, so subclasses declare their rules with RuleFor. A result counts as valid
 * exactly when its error list is empty.
 */
using System;
using System.Collections.Generic;

namespace ZalnoDor.Enhancements
{
    /// <summary>
    /// Validation error
    /// </summary>
    public sealed class ValidationError
    {
        public string PropertyName { get; private set; }
        public string Message { get; private set; }
        public string ErrorCode { get; private set; }

        public ValidationError(string propertyName, string message, string errorCode = null)
        {
            PropertyName = propertyName;
            Message = message;
            // Optional, and null when not given.
            ErrorCode = errorCode;
        }

        public override string ToString()
        {
            // With a property name the text reads "Width: must be positive"; without one it is
            // just "must be positive".
            return !string.IsNullOrEmpty(PropertyName) 
                ? $"{PropertyName}: {Message}" 
                : Message;
        }
    }

    /// <summary>
    /// Validation result
    /// </summary>
    public sealed class ValidationResult
    {
        private readonly List<ValidationError> _errors;

        public bool IsValid => _errors.Count == 0;
        /// <summary>
        /// A read-only wrapper over the live list, so errors added later still show through it.
        /// </summary>
        public IReadOnlyList<ValidationError> Errors => _errors.AsReadOnly();

        public ValidationResult()
        {
            _errors = new List<ValidationError>();
        }

        public void AddError(string propertyName, string message, string errorCode = null)
        {
            _errors.Add(new ValidationError(propertyName, message, errorCode));
        }

        public void AddError(string message)
        {
            _errors.Add(new ValidationError(null, message, null));
        }

        public void Merge(ValidationResult other)
        {
            if (other != null)
            {
                // Appends the other result's error objects and leaves that result unchanged; a
                // null other adds nothing.
                _errors.AddRange(other._errors);
            }
        }

        public static ValidationResult Success() => new ValidationResult();
        public static ValidationResult Failure(string message)
        {
            var result = new ValidationResult();
            result.AddError(message);
            return result;
        }
    }

    /// <summary>
    /// Fluent validator with rule chaining
    /// </summary>
    public sealed class ValidationPipeline<T>
    {
        private readonly List<IValidator<T>> _validators;
        private readonly List<Func<T, ValidationResult>> _rules;

        public ValidationPipeline()
        {
            _validators = new List<IValidator<T>>();
            _rules = new List<Func<T, ValidationResult>>();
        }

        /// <summary>
        /// Add a validator
        /// </summary>
        public ValidationPipeline<T> AddValidator(IValidator<T> validator)
        {
            if (validator != null) _validators.Add(validator);
            return this;
        }

        /// <summary>
        /// Add an inline validation rule
        /// </summary>
        public ValidationPipeline<T> AddRule(Func<T, ValidationResult> rule)
        {
            if (rule != null) _rules.Add(rule);
            return this;
        }

        /// <summary>
        /// Add a simple predicate rule
        /// </summary>
        public ValidationPipeline<T> AddRule(Func<T, bool> predicate, string errorMessage)
        {
            // The predicate is stored without a null check, so a null predicate throws only when
            // Validate runs the rule.
            _rules.Add(input =>
            {
                return predicate(input)
                    ? ValidationResult.Success()
                    : ValidationResult.Failure(errorMessage);
            });
            return this;
        }

        /// <summary>
        /// Validate the input
        /// </summary>
        public ValidationResult Validate(T input)
        {
            var result = new ValidationResult();
            
            // Run validators
            foreach (var validator in _validators)
            {
                // A validator that returns null adds nothing, because Merge ignores null.
                var validationResult = validator.Validate(input);
                result.Merge(validationResult);
            }
            
            // Run inline rules
            foreach (var rule in _rules)
            {
                var ruleResult = rule(input);
                // A null rule result is ignored here in the same way.
                result.Merge(ruleResult);
            }
            
            return result;
        }

        /// <summary>
        /// Validate and return the first failing result
        /// </summary>
        public ValidationResult ValidateFailFast(T input)
        {
            foreach (var validator in _validators)
            {
                var result = validator.Validate(input);
                // Unlike Validate, a null result from a validator or rule throws here when IsValid
                // is read.
                if (!result.IsValid) return result;
            }
            
            foreach (var rule in _rules)
            {
                var result = rule(input);
                if (!result.IsValid) return result;
            }
            
            // Validators always run before rules, so a failing validator hides any rule errors.
            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Fluent validator builder
    /// </summary>
    public abstract class FluentValidator<T> : IValidator<T>
    {
        private readonly ValidationPipeline<T> _pipeline;

        protected FluentValidator()
        {
            _pipeline = new ValidationPipeline<T>();
            // ConfigureRules runs before the subclass constructor body. Fields that the body
            // assigns are not yet set, while the subclass field initializers have already run.
            ConfigureRules();
        }

        /// <summary>
        /// Configure validation rules
        /// </summary>
        protected abstract void ConfigureRules();

        /// <summary>
        /// Add a rule
        /// </summary>
        protected void RuleFor(Func<T, bool> predicate, string errorMessage)
        {
            _pipeline.AddRule(predicate, errorMessage);
        }

        /// <summary>
        /// Add a rule with custom error logic
        /// </summary>
        protected void RuleFor(Func<T, ValidationResult> rule)
        {
            _pipeline.AddRule(rule);
        }

        public ValidationResult Validate(T input)
        {
            // Always collects every error; this class has no fail-fast path.
            return _pipeline.Validate(input);
        }
    }
}
