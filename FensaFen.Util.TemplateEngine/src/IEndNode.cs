namespace FensaFen.Util.TemplateEngine {
  // Marks the instruction nodes that close a container (endincludeif, endforeach).
  internal interface IEndNode {
  }
}
