using System;
using Ardalis.GuardClauses;

namespace CALBEREL.Atlas.TeamDesk.ExtensionMethods
{
    /// <summary>
    /// Diese Klasse enthält Erweiterungsmethoden, die mit der Ardalis.GuardClauses-Bibliothek verwendet werden, um die Robustheit des Codes durch Schutzklauseln zu gewährleisten.
    /// </summary>
    /// <remarks>
    /// Diese Klasse ist dazu bestimmt, zusätzliche Überprüfungen und Ausnahmebehandlungen in der Anwendung zu ermöglichen, insbesondere bei der Validierung von Argumenten. 
    /// Durch die Verwendung dieser Methoden kann die Anwendung sicherstellen, dass ungültige Daten nicht verarbeitet werden, was die Stabilität und Sicherheit erhöht.
    /// </remarks>
    internal static class GuardExtensions
    {
        /// <summary>
        /// Überprüft, ob die angegebene GUID leer ist.
        /// Sollte dies der Fall sein, wird eine ArgumentNullException geworfen.
        /// </summary>
        /// <param name="a_guardClause">Die IGuardClause, die die Methode erweitert.</param>
        /// <param name="a_id">Die GUID, die zu überprüfen ist.</param>
        /// <param name="a_parameterName">Der Name des zu überprüfenden Parameters.</param>
        internal static void EmptyGuid(this IGuardClause a_guardClause, Guid a_id, string a_parameterName)
        {
            // Guid.Empty is the only value rejected; any other GUID passes. An empty id is
            // reported as ArgumentNullException so callers see it like a missing argument,
            // although a Guid value itself can never be null.
            if (Guid.Empty.Equals(a_id)) throw new ArgumentNullException(a_parameterName);
        }

        /// <summary>
        /// Überprüft, ob das angegebene Objekt null ist. 
        /// Wenn das Objekt null ist, wird eine ArgumentNullException geworfen.
        /// </summary>
        /// <param name="a_guardClause">Die IGuardClause, die die Methode erweitert.</param>
        /// <param name="a_obj">Das zu überprüfende Objekt.</param>
        /// <param name="a_parameterName">Der Name des zu überprüfenden Parameters.</param>
        internal static void NullObjectWithArgumentNullException(this IGuardClause a_guardClause, Object a_obj, string a_parameterName)
        {
            // Only null is rejected. Empty strings, default values and boxed zeros pass, so
            // callers that need more must check it themselves.
            if (a_obj == null) throw new ArgumentNullException(a_parameterName);
        }

        /// <summary>
        /// Überprüft, ob das angegebene Objekt null ist. 
        /// Wenn ja, wird eine ArgumentOutOfRangeException geworfen.
        /// </summary>
        /// <param name="a_guardClause">Die IGuardClause, die die Methode erweitert.</param>
        /// <param name="a_obj">Das zu überprüfende Objekt.</param>
        /// <param name="a_parameterName">Der Name des zu überprüfenden Parameters.</param>
        internal static void NullObjectWithArgumentOutOfRangeException(this IGuardClause a_guardClause, Object a_obj, string a_parameterName)
        {
            // Same null test as the check above, but it throws ArgumentOutOfRangeException, so
            // callers can treat a missing object as a value outside the allowed set instead of a
            // missing argument.
            if (a_obj == null) throw new ArgumentOutOfRangeException(a_parameterName);
        }
    }
}
