/*
 * Supplies the default flash model type, passing the model data provider to the base class and
 * building a FlasherDefaultModelInput from it as the uninitialized task input.
 */
using IDEA.CommonModels.Interfaces;
using SeggerManager.Devices;
using SeggerManager.Services.Enums;
using SeggerManager.Services.Interfaces;
using System;

namespace SeggerManager.Services.Models
{
    internal class FlashDefaultModel : FlashLoadedModelBase
    {
        /// <inheritdoc />
        public override FlashModelType Type => FlashModelType.Default;

        /// <inheritdoc />
        public FlashDefaultModel(ITEModelDataProvider teModelProvider) : base(teModelProvider) { }

        /// <inheritdoc />
        protected override IFlasherTasksInput GetUnitializedTasksInput() => new FlasherDefaultModelInput(ModelProvider);
    }
}
