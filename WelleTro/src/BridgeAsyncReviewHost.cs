using System.Collections.Concurrent;
using System.Text.Json;

namespace WelleTro;
