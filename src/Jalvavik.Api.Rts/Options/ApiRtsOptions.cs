namespace Jalvavik.Api.Rts
{
    /// <summary>
    /// ApiRtsOptions.
    /// </summary>
    public class ApiRtsOptions<TApiRtsConfigurator, TClientConnectionInfo>
        where TApiRtsConfigurator : class, IApiRtsConfigurator<TClientConnectionInfo>
        where TClientConnectionInfo : ClientConnectionInfo
    {
        /// <summary>
        /// Configure the ApiRts.
        /// </summary>
        public TApiRtsConfigurator Configurator { get; private set; } = null!;

        /// <summary>
        /// Set the configurator.
        /// </summary>
        public void SetConfigurator(TApiRtsConfigurator configurator)
        {
            // Configurator starts as null!, so a null here is rejected rather than left for
            // Validate.
            ArgumentNullException.ThrowIfNull(configurator);
            Configurator = configurator;
        }

        /// <summary>
        /// Validate the configurator.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Validate()
        {
            // Only true when SetConfigurator was never called.
            if (Configurator == null)
            {
                throw new InvalidOperationException("Configurator is null");
            }
        }
    }
}
