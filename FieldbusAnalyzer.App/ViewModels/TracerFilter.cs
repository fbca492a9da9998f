namespace FieldbusAnalyzer.App.ViewModels;

/// <summary>Filtro visuale per la tabella del tracer.</summary>
public enum TracerFilter { All, Success, Errors }
