using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ReactiveUI.Binding.Observables;

namespace ReactiveUI.Binding;

/// <summary>
/// Static property-observation helpers.
/// </summary>
internal static class StaticPropertyObservation
{
    /// <summary>
    /// Observes a notifying property by name with the provided accessor supplying the value for notifications.
    /// </summary>
    /// <typeparam name="TSource">The source type.</typeparam>
    /// <typeparam name="TValue">The observed value type.</typeparam>
    /// <param name="source">The source instance.</param>
    /// <param name="property">The property accessor that will be invoked for each change notification.</param>
    /// <param name="propertyExpression">
    /// The lambda expression of the property who's name will be observed.
    /// </param>
    /// <returns>The observable.</returns>
    public static IObservable<TValue> ObserveValue<TSource, TValue>(
        this TSource source,
        Func<TSource, TValue> property,
        [CallerArgumentExpression(nameof(property))] string propertyExpression = "")
        where TSource : class, INotifyPropertyChanged
    {
        // The name comes from the lambda text captured at the call site. Passing
        // propertyExpression explicitly overrides it, and that string must still have the "x =>
        // x.Name" shape.
        return CreatePropertyObservable(source, property, GetPropertyName(propertyExpression));
    }

    /// <summary>
    /// Observes two notifying properties by name with the provided accessors supplying the values for notifications.
    /// </summary>
    /// <typeparam name="TSource">The source type.</typeparam>
    /// <typeparam name="TValue1">The first observed value type.</typeparam>
    /// <typeparam name="TValue2">The second observed value type.</typeparam>
    /// <param name="source">The source instance.</param>
    /// <param name="property1">The first property accessor that will be invoked for each change notification.</param>
    /// <param name="property2">The second property accessor that will be invoked for each change notification.</param>
    /// <param name="property1Expression">
    /// The lambda expression of the first property who's name will be observed.
    /// </param>
    /// <param name="property2Expression">
    /// The lambda expression of the second property who's name will be observed.
    /// </param>
    /// <returns>The observable.</returns>
    public static IObservable<(TValue1 Value1, TValue2 Value2)> ObserveValue<TSource, TValue1, TValue2>(
        this TSource source,
        Func<TSource, TValue1> property1,
        Func<TSource, TValue2> property2,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerArgumentExpression(nameof(property2))] string property2Expression = "")
        where TSource : class, INotifyPropertyChanged
    {
        // Each property gets its own observable keyed by its own parsed name. All names are parsed
        // before combining, so one malformed lambda throws before anything is subscribed.
        return CombineLatestObservable.Create<TValue1, TValue2, (TValue1 Value1, TValue2 Value2)>(
            CreatePropertyObservable(source, property1, GetPropertyName(property1Expression)),
            CreatePropertyObservable(source, property2, GetPropertyName(property2Expression)),
            static (value1, value2) => (value1, value2));
    }

    /// <summary>
    /// Observes two notifying properties by name with the provided accessors supplying the values for notifications.
    /// </summary>
    /// <typeparam name="TSource">The source type.</typeparam>
    /// <typeparam name="TValue1">The first observed value type.</typeparam>
    /// <typeparam name="TValue2">The second observed value type.</typeparam>
    /// <typeparam name="TResult">The result object type.</typeparam>
    /// <param name="source">The source instance.</param>
    /// <param name="property1">The first property accessor that will be invoked for each change notification.</param>
    /// <param name="property2">The second property accessor that will be invoked for each change notification.</param>
    /// <param name="selector">The result factory.</param>
    /// <param name="property1Expression">
    /// The lambda expression of the first property who's name will be observed.
    /// </param>
    /// <param name="property2Expression">
    /// The lambda expression of the second property who's name will be observed.
    /// </param>
    /// <returns>The observable.</returns>
    public static IObservable<TResult> ObserveValue<TSource, TValue1, TValue2, TResult>(
        this TSource source,
        Func<TSource, TValue1> property1,
        Func<TSource, TValue2> property2,
        Func<TValue1, TValue2, TResult> selector,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerArgumentExpression(nameof(property2))] string property2Expression = "")
        where TSource : class, INotifyPropertyChanged
    {
        return CombineLatestObservable.Create<TValue1, TValue2, TResult>(
            CreatePropertyObservable(source, property1, GetPropertyName(property1Expression)),
            CreatePropertyObservable(source, property2, GetPropertyName(property2Expression)),
            selector);
    }

    /// <summary>
    /// Observes three notifying properties by name with the provided accessors supplying the values for notifications.
    /// </summary>
    /// <typeparam name="TSource">The source type.</typeparam>
    /// <typeparam name="TValue1">The first observed value type.</typeparam>
    /// <typeparam name="TValue2">The second observed value type.</typeparam>
    /// <typeparam name="TValue3">The third observed value type.</typeparam>
    /// <typeparam name="TResult">The result object type.</typeparam>
    /// <param name="source">The source instance.</param>
    /// <param name="property1">The first property accessor that will be invoked for each change notification.</param>
    /// <param name="property2">The second property accessor that will be invoked for each change notification.</param>
    /// <param name="property3">The third property accessor that will be invoked for each change notification.</param>
    /// <param name="selector">The result factory.</param>
    /// <param name="property1Expression">
    /// The lambda expression of the first property who's name will be observed.
    /// </param>
    /// <param name="property2Expression">
    /// The lambda expression of the second property who's name will be observed.
    /// </param>
    /// <param name="property3Expression">
    /// The lambda expression of the third property who's name will be observed.
    /// </param>
    /// <returns>The observable.</returns>
    public static IObservable<TResult> ObserveValue<TSource, TValue1, TValue2, TValue3, TResult>(
        this TSource source,
        Func<TSource, TValue1> property1,
        Func<TSource, TValue2> property2,
        Func<TSource, TValue3> property3,
        Func<TValue1, TValue2, TValue3, TResult> selector,
        [CallerArgumentExpression(nameof(property1))] string property1Expression = "",
        [CallerArgumentExpression(nameof(property2))] string property2Expression = "",
        [CallerArgumentExpression(nameof(property3))] string property3Expression = "")
        where TSource : class, INotifyPropertyChanged
    {
        // The three observables are created in argument order. An invalid expression in any
        // position throws ArgumentException from this call.
        return CombineLatestObservable.Create<TValue1, TValue2, TValue3, TResult>(
            CreatePropertyObservable(source, property1, GetPropertyName(property1Expression)),
            CreatePropertyObservable(source, property2, GetPropertyName(property2Expression)),
            CreatePropertyObservable(source, property3, GetPropertyName(property3Expression)),
            selector);
    }

    private static PropertyObservable<TValue> CreatePropertyObservable<TSource, TValue>(
        TSource source,
        Func<TSource, TValue> property,
        string propertyName)
        where TSource : class, INotifyPropertyChanged
    {
        // The accessor is invoked with the value handed back by PropertyObservable, cast to
        // TSource. That value is expected to be the source instance given here.
        return new PropertyObservable<TValue>(source, propertyName, value => property((TSource)value), true);
    }

    /// <summary>
    /// Reads the property name from the caller's lambda text, for example "static (vm) =&gt;
    /// vm.Title" gives "Title". Only a single parameter followed by one member access is accepted.
    /// "x =&gt; x.A.B", "x =&gt; y.Name" and "(a, b) =&gt; a.Name" all throw, as does a delegate
    /// passed by variable name, because its text has no "=&gt;".
    /// </summary>
    private static string GetPropertyName(string expression)
    {
        var trimmedExpression = expression.AsSpan().Trim();

        // The trailing space is required, so a parameter that merely begins with "static", such as
        // "statics", is left intact.
        if (trimmedExpression.StartsWith("static ".AsSpan(), StringComparison.Ordinal))
        {
            trimmedExpression = trimmedExpression["static ".Length..].TrimStart();
        }

        // The first "=>" splits the parameter from the body. A lambda whose parameter list
        // contained "=>" could not reach this point as a valid identifier anyway.
        var callbackStart = trimmedExpression.IndexOf("=>".AsSpan(), StringComparison.Ordinal);

        if (callbackStart < 0)
        {
            throw InvalidPropertyExpression(nameof(expression));
        }

        var parameter = trimmedExpression[..callbackStart].Trim();

        // Unwraps "(x)" to "x". A typed parameter such as "(Vm x)" keeps its space, fails
        // IsIdentifier and throws.
        if (parameter.Length >= 2 && parameter[0] == '(' && parameter[^1] == ')')
        {
            parameter = parameter[1..^1].Trim();
        }

        var body = trimmedExpression[(callbackStart + 2)..].Trim();

        // The body must be the parameter name, a dot, and at least one more character. The length
        // check stops "x => x." from producing an empty name. The dot check stops "x => xy.Name"
        // from matching parameter "x".
        if (!IsIdentifier(parameter) ||
            !body.StartsWith(parameter, StringComparison.Ordinal) ||
            body.Length <= parameter.Length + 1 ||
            body[parameter.Length] != '.')
        {
            throw InvalidPropertyExpression(nameof(expression));
        }

        var propertyName = body[(parameter.Length + 1)..];

        // Rejects anything after the member name, such as calls, indexers, casts or
        // null-conditional chains like "x.Name?.Length". Only a plain identifier is passed on as
        // the observed name.
        if (!IsIdentifier(propertyName))
        {
            throw InvalidPropertyExpression(nameof(expression));
        }

        return propertyName.ToString();
    }

    /// <summary>
    /// Accepts ASCII and Unicode letters, digits and underscores, but not the '@' verbatim prefix.
    /// An empty span returns false, so an empty expression is rejected rather than observed under
    /// an empty name.
    /// </summary>
    private static bool IsIdentifier(ReadOnlySpan<char> value)
    {
        if (value.IsEmpty || !IsIdentifierStart(value[0]))
        {
            return false;
        }

        for (var i = 1; i < value.Length; i++)
        {
            var character = value[i];

            if (!char.IsLetterOrDigit(character) && character != '_')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsIdentifierStart(char character) =>
        char.IsLetter(character) || character == '_';

    /// <summary>
    /// The parameter name reported is always "expression", not the caller-facing propertyExpression
    /// argument name.
    /// </summary>
    private static ArgumentException InvalidPropertyExpression(string parameterName) =>
        new("Property observation requires a direct property-access lambda.", parameterName);
}
