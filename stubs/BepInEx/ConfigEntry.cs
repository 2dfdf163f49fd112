// Stand-in for BepInEx's ConfigEntry<T>: one bound setting's value, as read when it was bound.
namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
