using System.Text.Json;
using HydroStudio.Contracts;

namespace HydroStudio;
