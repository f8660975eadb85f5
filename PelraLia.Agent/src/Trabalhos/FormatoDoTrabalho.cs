namespace PelraLia.Agent.Trabalhos;

/// <summary>Como o trabalho chega: PDF vai ao driver da impressora, ESC/POS vai cru para a térmica, e etiqueta vem em PDF.</summary>
public enum FormatoDoTrabalho { Pdf, EscPos, Etiqueta }
