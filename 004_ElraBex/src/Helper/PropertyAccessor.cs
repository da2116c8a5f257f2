/*
 * Wraps a getter and a setter delegate so code such as FeatureToggles.SetPropertyFromFeatureToggle
 * can read and write a property without knowing its owner.
 */
using System;

namespace ElraBex.Helper;

public class PropertyAccessor<T>(Action<T> setter, Func<T> getter)
{
    public void Set(T value)
    {
        setter.Invoke(value);
    }

    public T Get()
    {
        return getter.Invoke();
    }
}
