using System;
using System.Collections.Generic;

internal static class Catalog
{
    internal static readonly string WebUrl = Environment.GetEnvironmentVariable("CHECKER_WEB_URL") ?? "https://belrotor.com";

    internal static readonly Dictionary<string, string> Details = new Dictionary<string, string> {
        {"visa", "El pago se completaría."},
        {"visa-debit", "El pago se completaría."},
        {"mastercard", "El pago se completaría."},
        {"mastercard-2", "El pago se completaría."},
        {"mastercard-debit", "El pago se completaría."},
        {"mastercard-prepaid", "El pago se completaría."},
        {"amex", "El pago se completaría."},
        {"discover", "El pago se completaría."},
        {"diners", "El pago se completaría."},
        {"jcb", "El pago se completaría."},
        {"unionpay", "El pago se completaría."},
        {"declined", "El pago se rechazaría con el código insufficient_funds."},
        {"authentication", "Un pago con el cliente presente requeriría autenticación 3D Secure."}
    };
}
