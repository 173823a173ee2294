using System;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

/// <summary>
/// Error devuelto por la API REST de Redsys o detectado en la comunicación.
/// </summary>
public class RedsysException : Exception
{
    /// <summary>
    /// Inicializa una nueva instancia con un mensaje genérico.
    /// </summary>
    /// <param name="message">Mensaje de error (ya descrito por Redsys).</param>
    public RedsysException(string message) : base(message)
    {
        Description = message;
    }

    /// <summary>
    /// Inicializa una nueva instancia del tipo <see cref="RedsysException"/> con un código y una descripción proporcionados.
    /// </summary>
    /// <param name="code">Código de error devuelto por la API REST de Redsys.</param>
    /// <param name="message">Descripción del error, tal como la devuelve el sistema.</param>
    public RedsysException(string? code, string? message) : base(Compose(code, message))
    {
        Code = code;
        Description = message;
    }

    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="RedsysException"/> con el código de error, el mensaje de
    /// descripción y una excepción interna proporcionados.
    /// </summary>
    /// <param name="code">Código de error devuelto por la API REST de Redsys.</param>
    /// <param name="message">Describe la causa del error tal como la devuelve Redsys.</param>
    /// <param name="inner">La excepción interna que provocó la excepción actual.</param>
    public RedsysException(string? code, string? message, Exception inner) : base(Compose(code, message), inner)
    {
        Code = code;
        Description = message;
    }

    /// <summary>
    /// Código de error devuelto por la API REST de Redsys.
    /// </summary>
    public string? Code { get; }

    /// <summary>
    /// Descripción del error tal como la devuelve Redsys.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// Código HTTP de la respuesta cuando el error tuvo lugar en la comunicación.
    /// </summary>
    public int Status { get; set; }

    /// <summary>
    /// Cuerpo bruto de la respuesta en los errores del plano HTTP (útil para diagnóstico).
    /// </summary>
    public string? RawBody { get; set; }

    /// <summary>
    /// Indica si el error corresponde a un código concreto (comparación sin distinguir mayúsculas).
    /// </summary>
    /// <param name="code">Código a comparar.</param>
    public bool Is(string? code)
    {
        return string.Equals(Code ?? "", code ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combina un código y una descripción de error en un único mensaje.
    /// </summary>
    /// <param name="code">Código de error.</param>
    /// <param name="description">Descripción del error.</param>
    /// <returns>El mensaje formateado.</returns>
    private static string Compose(string? code, string? description)
    {
        if (string.IsNullOrWhiteSpace(code))
            return description ?? "";

        if (string.IsNullOrWhiteSpace(description))
            return code;

        return code + " — " + description;
    }
}
