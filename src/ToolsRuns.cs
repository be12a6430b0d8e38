using HydroStudio.Contracts;

namespace HydroStudio;
