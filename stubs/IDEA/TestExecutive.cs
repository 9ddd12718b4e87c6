// Stand-in for the station framework (IDEA.*), which cannot be had: the test executive's service
// provider, model table, test-method packages and step input/result types.
using System.Reflection;
using System.Runtime.ExceptionServices;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Exceptions;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB;
using IDEA.TestExecutive.DB.Models;

namespace IDEA.TestExecutive.Core.Interfaces
{
    /// <summary>The services the station opened, and their devices by nest.</summary>
    public interface ITestServiceProvider
    {
        IEnumerable<object> GetServiceEnumerable();

        /// <summary>The first service of type <typeparamref name="T"/>, or null.</summary>
        T? GetRegisteredService<T>() where T : class;

        /// <summary>The first device of type <typeparamref name="T"/> serving the nest, or null.</summary>
        T? GetRegisteredDevice<T>(int nest) where T : Device;

        /// <summary>That device's index in its service's device list, or -1.</summary>
        int GetRegisteredDeviceIndex<T>(int nest) where T : Device;
    }

    /// <summary>A test-method package and the step methods it offers.</summary>
    public interface ITestPackageDescriptor
    {
        Type PackageType { get; }

        IReadOnlyList<string> MethodNames { get; }

        StepExecutionResult Execute(string methodName, StepExecutionInput input);
    }
}

namespace IDEA.TestExecutive.Core.Exceptions
{
    /// <summary>A required step parameter is missing.</summary>
    public class StepParameterNotFoundException(string parameterName)
        : Exception($"Step parameter '{parameterName}' not found.");
}

namespace IDEA.TestExecutive.Core.Models
{
    /// <summary>The parameters (tables) a step is run with.</summary>
    public class StepExecutionInput(IEnumerable<StepParameter> parameters)
    {
        private readonly List<StepParameter> _parameters = [.. parameters];

        /// <summary>The parameter with that name; a missing one throws when required, else gives null.</summary>
        public StepParameter? GetStepParameter(string name, bool required)
        {
            StepParameter? parameter = _parameters.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            if (parameter == null && required)
            {
                throw new StepParameterNotFoundException(name);
            }

            return parameter;
        }
    }

    public class StepExecutionResult(bool result, string details)
    {
        public bool Result { get; } = result;

        public string Details { get; } = details;

        public static StepExecutionResult CreatePassedResult(string details) => new(true, details);

        public static StepExecutionResult CreateFailedResult(string details) => new(false, details);

        public static StepExecutionResult CreateFailedResult(Exception exception) => new(false, exception.Message);

        public static StepExecutionResult CreateAutoResult(bool result, string details) => new(result, details);

        public override string ToString() => $"{(Result ? "Passed" : "Failed")}: {Details}";
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    /// <summary>A package of step methods run for one nest.</summary>
    public abstract class TestMethodPackageBase
    {
        /// <summary>The zero-based nest the steps run for.</summary>
        public int Nest { get; set; }

        public ITestServiceProvider ServiceManager { get; set; } = null!;

        public ITEModelDataProvider ModelProvider { get; set; } = null!;

        public abstract ITestPackageDescriptor? GetTestMethodPackageDescriptor();
    }

    /// <summary>
    /// Lists the package's step methods (public instance methods taking a
    /// <see cref="StepExecutionInput"/> and giving a <see cref="StepExecutionResult"/>) and runs them by name.
    /// </summary>
    public class TestPackageDescriptor(Type packageType, TestMethodPackageBase package) : ITestPackageDescriptor
    {
        private readonly Dictionary<string, MethodInfo> _methods = packageType
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(method => method.ReturnType == typeof(StepExecutionResult)
                && method.GetParameters() is [{ ParameterType: var parameterType }]
                && parameterType == typeof(StepExecutionInput))
            .ToDictionary(method => method.Name);

        public Type PackageType { get; } = packageType;

        public TestMethodPackageBase Package { get; } = package;

        public IReadOnlyList<string> MethodNames => [.. _methods.Keys];

        public StepExecutionResult Execute(string methodName, StepExecutionInput input)
        {
            MethodInfo method = _methods.TryGetValue(methodName, out MethodInfo? found)
                ? found
                : throw new KeyNotFoundException($"Test method '{methodName}' not found in '{PackageType.Name}'.");
            try
            {
                return (StepExecutionResult)method.Invoke(Package, [input])!;
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Throw(exception.InnerException);
                throw;
            }
        }
    }
}

namespace IDEA.TestExecutive.CoreBO.Services
{
    /// <summary>Holds the station's opened services.</summary>
    public class TestServiceProvider(params object[] services) : ITestServiceProvider
    {
        private readonly List<object> _services = [.. services];

        /// <summary>Opens every device service's devices from the station's descriptors.</summary>
        public void OpenAllDevices(IEnumerable<IEditableHardwareDescriptor> descriptors)
        {
            List<IEditableHardwareDescriptor> all = [.. descriptors];
            foreach (DeviceServiceBase service in _services.OfType<DeviceServiceBase>())
            {
                service.OpenAllDevices(all);
            }
        }

        /// <summary>Kills every device service's devices; every service is tried before failures are thrown.</summary>
        public void KillAllDevices()
        {
            List<Exception> failures = [];
            foreach (DeviceServiceBase service in _services.OfType<DeviceServiceBase>())
            {
                try
                {
                    service.KillAllDevices();
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
            }

            if (failures.Count > 0)
            {
                throw new AggregateException("Some services could not kill their devices.", failures);
            }
        }

        public IEnumerable<object> GetServiceEnumerable() => _services;

        public T? GetRegisteredService<T>() where T : class => _services.OfType<T>().FirstOrDefault();

        public T? GetRegisteredDevice<T>(int nest) where T : Device => FindDevice<T>(nest).Device;

        public int GetRegisteredDeviceIndex<T>(int nest) where T : Device => FindDevice<T>(nest).Index;

        private (T? Device, int Index) FindDevice<T>(int nest) where T : Device
        {
            foreach (DeviceServiceBase service in _services.OfType<DeviceServiceBase>())
            {
                List<Device> devices = [.. service.GetDeviceList()];
                int index = devices.FindIndex(device => device is T && device.NestIndexes?.Contains(nest) == true);
                if (index >= 0)
                {
                    return ((T)devices[index], index);
                }
            }

            return (null, -1);
        }
    }
}

namespace IDEA.TestExecutive.DB
{
    /// <summary>A column the table lacks was read.</summary>
    public class ColumnNotFoundException(string columnName)
        : Exception($"Column '{columnName}' not found.");

    /// <summary>A model row: id, name and its parameter columns.</summary>
    public record ModelRow(int Id, string Name, IReadOnlyDictionary<string, string?> Parameters) : ITEReadableModel;

    /// <summary>
    /// The model table: parameter columns, rows of models, and one current model. Column names are
    /// compared without case.
    /// </summary>
    public class ModelTable : ITEModelDataProvider
    {
        private readonly HashSet<string> _columns;
        private readonly List<ModelRow> _rows = [];
        private ModelRow? _current;

        public ModelTable(IEnumerable<string> columns)
        {
            _columns = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Adds a row; a parameter naming a column the table lacks, or an id already present, throws.</summary>
        public ModelRow AddModel(int id, string name, IReadOnlyDictionary<string, string?> parameters)
        {
            if (_rows.Any(row => row.Id == id))
            {
                throw new ArgumentException($"Model id {id} is already in the table.", nameof(id));
            }

            string? unknown = parameters.Keys.FirstOrDefault(column => !_columns.Contains(column));
            if (unknown != null)
            {
                throw new ColumnNotFoundException(unknown);
            }

            ModelRow row = new(id, name, new Dictionary<string, string?>(parameters, StringComparer.OrdinalIgnoreCase));
            _rows.Add(row);
            return row;
        }

        /// <summary>Makes the row with that id the current model.</summary>
        public void SelectModel(int id)
        {
            _current = _rows.FirstOrDefault(row => row.Id == id) ?? throw new KeyNotFoundException($"Model id {id} is not in the table.");
        }

        public ITEReadableModel? GetCurrentModel() => _current;

        /// <summary>The current model's value in the column (null when the row leaves it empty).</summary>
        public string? ReadModelParameters(string columnName)
        {
            if (!_columns.Contains(columnName))
            {
                throw new ColumnNotFoundException(columnName);
            }

            ModelRow current = _current ?? throw new InvalidOperationException("No current model is selected.");
            return current.Parameters.TryGetValue(columnName, out string? value) ? value : null;
        }
    }
}

namespace IDEA.TestExecutive.DB.Models
{
    /// <summary>A step parameter: one table row of named columns.</summary>
    public class StepParameter(string name, IReadOnlyDictionary<string, string?> values)
    {
        private readonly Dictionary<string, string?> _values = new(values, StringComparer.OrdinalIgnoreCase);

        public string Name { get; } = name;

        /// <summary>The column's value; a column the row lacks throws.</summary>
        public string? GetDataValue(string columnName) =>
            _values.TryGetValue(columnName, out string? value) ? value : throw new ColumnNotFoundException(columnName);
    }
}
