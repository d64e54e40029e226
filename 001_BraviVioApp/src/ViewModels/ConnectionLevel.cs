/*
 * Four states a connection indicator can show: off, busy, ok, problem.
 */
namespace BraviVio.App.ViewModels;

public enum ConnectionLevel { Off, Busy, Ok, Problem }
