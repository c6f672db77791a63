/*
 * Describes label layouts for Bluetooth printing in two forms. The TSC form uses
 * BluetoothPrintConfig with flat BluetoothPrintDetailConfig elements. In the DT form, each
 * BluetoothPrintConfig_DT detail groups one Barcode with a list of typed elements. Both config
 * classes hold their details through the memberless IBluetoothPrintDetailConfig, so reading a
 * detail needs a cast to its concrete class. DT elements inherit ElementType, Note, IsDefaultValue
 * and FieldValue from an abstract base, and each subclass adds its own geometry. Nothing ties a
 * subclass to its ElementType code, so the two can disagree.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 蓝牙打印明细配置
    /// </summary>
    public interface IBluetoothPrintDetailConfig
    {
    }

    /// <summary>
    /// 蓝牙打印配置(TSC)
    /// </summary>
    public class BluetoothPrintConfig : IBluetoothPrintConfig
    {
        public string ConfigName { get; set; }
        public string ConfigNumber { get; set; }
        public decimal LabelWidth { get; set; }
        public decimal LabelHeight { get; set; }
        public int PrintCount { get; set; }
        /// <summary>
        /// Starts empty, so details can be added without a null check. The interface has no
        /// members, so each item must be cast to read any values.
        /// </summary>
        public List<IBluetoothPrintDetailConfig> ConfigDetails { get; set; } = new List<IBluetoothPrintDetailConfig>();
    }

    /// <summary>
    /// 蓝牙打印明细配置(TSC)
    /// </summary>
    public class BluetoothPrintDetailConfig : IBluetoothPrintDetailConfig
    {
        public int ElementType { get; set; }
        public string BindingFieldName { get; set; }
        /// <summary>
        /// A bool toggle; this class defines no mode values beyond true and false.
        /// </summary>
        public bool EncodeMode { get; set; }
        public decimal XAxisLeftBeginPosition { get; set; }
        public decimal YAxisTopBeginPosition { get; set; }
        public decimal XAxisMultiplication { get; set; }
        public decimal YAxisMultiplication { get; set; }
        public decimal BarcodeHeight { get; set; }
        public decimal BarcodeWidth { get; set; }
        public decimal NarrowBarcodeLineHeight { get; set; }
        public decimal NarrowBarcodeLineWidth { get; set; }
        /// <summary>
        /// All positions, sizes and the angle are decimals, and their units are not fixed here.
        /// </summary>
        public decimal BarcodeRotationAngle { get; set; }
    }

    /// <summary>
    /// 蓝牙打印配置(DT)
    /// </summary>
    public class BluetoothPrintConfig_DT : IBluetoothPrintConfig
    {
        public string ConfigName { get; set; }
        public string ConfigNumber { get; set; }
        public decimal LabelWidth { get; set; }
        public decimal LabelHeight { get; set; }
        public int PrintCount { get; set; }
        /// <summary>
        /// 版面方向
        /// </summary>
        public decimal Orientation { get; set; }
        /// <summary>
        /// Uses the same list type as BluetoothPrintConfig, so nothing here limits it to
        /// BluetoothPrintDetailConfig_DT items.
        /// </summary>
        public List<IBluetoothPrintDetailConfig> ConfigDetails { get; set; } = new List<IBluetoothPrintDetailConfig>();
    }

    /// <summary>
    /// 蓝牙打印明细配置(DT):一个条码的全部元素
    /// </summary>
    public class BluetoothPrintDetailConfig_DT : IBluetoothPrintDetailConfig
    {
        public string Barcode { get; set; }
        /// <summary>
        /// Starts empty and holds subclasses of the abstract base; the type of each item decides
        /// which geometry properties exist.
        /// </summary>
        public List<BluetoothPrintElementConfigBase_DT> ElementConfigs { get; set; } = new List<BluetoothPrintElementConfigBase_DT>();
    }

    /// <summary>
    /// 蓝牙打印元素(DT)
    /// </summary>
    public abstract class BluetoothPrintElementConfigBase_DT
    {
        /// <summary>
        /// 2=方框;3=文字;4=条形码;5=二维码;6=横线
        /// </summary>
        public int ElementType { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// These base members exist on every element kind, including boxes and lines, which have no
        /// BindingField.
        /// </summary>
        public bool IsDefaultValue { get; set; }
        public string FieldValue { get; set; }
    }

    /// <summary>
    /// 方框
    /// </summary>
    public class BoxConfig : BluetoothPrintElementConfigBase_DT
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        /// <summary>
        /// The box is given by its corner, size and line width.
        /// </summary>
        public decimal LineWidth { get; set; }
    }

    /// <summary>
    /// 文字
    /// </summary>
    public class TextConfig : BluetoothPrintElementConfigBase_DT
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public string FontStyle { get; set; }
        public decimal FontHeight { get; set; }
        public decimal Orientation { get; set; }
        public string BindingField { get; set; }
        /// <summary>
        /// AutoReturn, IsInterceptText and InterceptLength are set independently; InterceptLength
        /// defaults to 0.
        /// </summary>
        public bool AutoReturn { get; set; }
        public bool IsInterceptText { get; set; }
        public int InterceptLength { get; set; }
    }

    /// <summary>
    /// 条形码
    /// </summary>
    public class BarcodeConfig : BluetoothPrintElementConfigBase_DT
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        /// <summary>
        /// The height of the printed text is held apart from the bar height in Height.
        /// </summary>
        public decimal TextHeight { get; set; }
        public decimal Orientation { get; set; }
        public string BindingField { get; set; }
    }

    /// <summary>
    /// 二维码
    /// </summary>
    public class QRCodeConfig : BluetoothPrintElementConfigBase_DT
    {
        public decimal X { get; set; }
        public decimal Y { get; set; }
        public decimal Width { get; set; }
        /// <summary>
        /// Has one Width and no Height, unlike the other sized elements.
        /// </summary>
        public decimal Orientation { get; set; }
        public string BindingField { get; set; }
    }

    /// <summary>
    /// 横线
    /// </summary>
    public class LineConfig : BluetoothPrintElementConfigBase_DT
    {
        /// <summary>
        /// Defined by two end points instead of a corner and a size.
        /// </summary>
        public decimal X1 { get; set; }
        public decimal Y1 { get; set; }
        public decimal X2 { get; set; }
        public decimal Y2 { get; set; }
        public decimal LineWidth { get; set; }
    }
}
