// Namespaces that using lines of the project name and that hold no type of their own.
namespace BaseServices.BaseModels { }
namespace BaseServices.Validations { }
namespace BaseServices.Contexts { }
namespace LanlafenScheduling { }
namespace BaseServices.Services.Contract.LanlafenExchange { }
namespace MinoTo.Extension { }
