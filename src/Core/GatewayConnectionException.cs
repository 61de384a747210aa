/*
 * Exception for gateway connection failures that can carry the Gateway involved; only the
 * two-argument constructor sets it, otherwise it stays null.
 */
using System;

namespace Rentador.Core
{
    public class GatewayConnectionException : Exception
    {
        public Gateway Gateway { get; set; }

        public GatewayConnectionException():base()
        {

        }

        public GatewayConnectionException(string message): base(message)
        {

        }

        public GatewayConnectionException(Gateway gateway, string message) : base(message)
        {
            Gateway = gateway;
        }
    }
}
