public sealed partial class EnvironmentLightingManager
{
    internal readonly partial struct LightingValues
    {
        /// <summary>
        /// Exactly the same three values, so nothing would change by applying them again.
        /// </summary>
        public bool Matches(LightingValues other) =>
            _shadow == other._shadow && _ambient == other._ambient && _intensity == other._intensity;
    }
}
