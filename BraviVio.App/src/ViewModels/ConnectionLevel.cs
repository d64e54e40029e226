/*
 * Five states a connection indicator can show: off, connecting, busy, ok, problem.
 */
namespace BraviVio.App.ViewModels;

/// <summary>Verbindungszustand als Punkt in der Player-Karte und in den Verbindungsprüfungen.</summary>
public enum ConnectionLevel { Off, Connecting, Busy, Ok, Problem }
