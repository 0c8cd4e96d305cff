/*
 * Base for routing agent factories. It builds an emergency component logger at construction and
 * gives subclasses CreateAgentSafely, which logs any failure of their GetAgent before passing it
 * on.
 */
using System;
using Enterprise.Common.Logging;
using Microsoft.Exchange.Data.Transport.Routing;
using Transport.Interfaces;

namespace Transport.AgentFactories
{
    public abstract class RoutingFilterFactoryBase : RoutingAgentFactory
    {
        private readonly IComponentLogger _logger;

        protected abstract IRoutingAgent GetAgent(ISmtpServer smtpServer);

        protected RoutingFilterFactoryBase()
        {
            _logger = StartupEmergencyLogger.CreateDefault("RENVILIA", "Application");
        }

        protected IRoutingAgent CreateAgentSafely(ISmtpServer smtpServer)
        {
            try
            {
                return GetAgent(smtpServer);
            }
            catch (Exception exception)
            {
                _logger.WriteException(exception);

                // A bare throw keeps the original stack trace, so the caller still sees agent
                // creation fail.
                throw;
            }
        }

        protected IComponentLogger Logger
        {
            get
            {
                return _logger;
            }
        }
    }
}
