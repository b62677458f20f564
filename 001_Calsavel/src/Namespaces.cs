// Namespaces that files import and that hold nothing of their own.
namespace Calsavel.Checks { }
namespace Calsavel.Rules.Studies { }
namespace Calsavel.Panels { }
namespace Calsavel.CadShape.Sim { }
namespace Calsavel.Properties { }
namespace Calsavel.PostProcessing { }
namespace Calsavel.OcctGeometry { }
namespace OcctLib { }
namespace Calsavel.Ai { }
namespace Calsavel.Ai.Internal { }
namespace Calsavel.Pathway { }
namespace Calsavel.SoloStages { }
