// Stand-in for Excel (host program): the Xl* enums with Excel's own values and the event delegates of
// Microsoft.Office.Interop.Excel that the add-in uses.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlCellType { xlCellTypeBlanks = 4, xlCellTypeConstants = 2, xlCellTypeFormulas = -4123, xlCellTypeLastCell = 11, xlCellTypeVisible = 12 }
    public enum XlSpecialCellsValue { xlNumbers = 1, xlTextValues = 2, xlLogical = 4, xlErrors = 16 }
    public enum XlCVError { xlErrNull = 2000, xlErrDiv0 = 2007, xlErrValue = 2015, xlErrRef = 2023, xlErrName = 2029, xlErrNum = 2036, xlErrNA = 2042 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    public enum XlHAlign { xlHAlignGeneral = 1, xlHAlignLeft = -4131, xlHAlignCenter = -4108, xlHAlignRight = -4152, xlHAlignDistributed = -4117, xlHAlignJustify = -4130, xlHAlignFill = 5, xlHAlignCenterAcrossSelection = 7 }
    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108, xlVAlignTop = -4160, xlVAlignDistributed = -4117, xlVAlignJustify = -4130 }
    public enum XlBordersIndex { xlDiagonalDown = 5, xlDiagonalUp = 6, xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12 }
    /// <summary>
    /// The real Constants enum holds a long list of shared xl values, while this one keeps only the
    /// four edge positions, whose numbers match the corresponding XlVAlign and XlHAlign members.
    /// </summary>
    public enum Constants { xlBottom = -4107, xlLeft = -4131, xlRight = -4152, xlTop = -4160 }
    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }
    public enum XlLineStyle { xlContinuous = 1, xlDash = -4115, xlDot = -4118, xlDouble = -4119, xlLineStyleNone = -4142 }
    public enum XlPattern { xlPatternSolid = 1, xlPatternAutomatic = -4105, xlPatternNone = -4142 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlUnderlineStyle { xlUnderlineStyleNone = -4142, xlUnderlineStyleSingle = 2, xlUnderlineStyleDouble = -4119 }
    public enum XlDVType { xlValidateInputOnly = 0, xlValidateWholeNumber = 1, xlValidateDecimal = 2, xlValidateList = 3, xlValidateDate = 4, xlValidateTime = 5, xlValidateTextLength = 6, xlValidateCustom = 7 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1, xlValidAlertWarning = 2, xlValidAlertInformation = 3 }
    public enum XlFormatConditionOperator { xlBetween = 1, xlNotBetween = 2, xlEqual = 3, xlNotEqual = 4, xlGreater = 5, xlLess = 6, xlGreaterEqual = 7, xlLessEqual = 8 }
    public enum XlFormControl { xlButtonControl = 0, xlCheckBox = 1, xlDropDown = 2, xlEditBox = 3, xlGroupBox = 4, xlLabel = 5, xlListBox = 6, xlOptionButton = 7, xlScrollBar = 8, xlSpinner = 9 }
    public enum XlPlacement { xlMoveAndSize = 1, xlMove = 2, xlFreeFloating = 3 }
    public enum XlMousePointer { xlDefault = -4143, xlNorthwestArrow = 1, xlWait = 2, xlIBeam = 3 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }
    public enum XlAutoFilterOperator { xlAnd = 1, xlOr = 2, xlTop10Items = 3, xlBottom10Items = 4 }
    public enum XlApplicationInternational { xlDecimalSeparator = 3, xlThousandsSeparator = 4, xlListSeparator = 5 }
    /// <summary>
    /// Only two chart types are declared here, whereas the real XlChartType lists many more, such
    /// as line, pie and bar charts; any other Excel value still casts to this enum but has no name,
    /// so ToString returns the bare number.
    /// </summary>
    public enum XlChartType { xlColumnClustered = 51, xl3DColumn = -4100 }
    public enum XlConsolidationFunction { xlAverage = -4106, xlCount = -4112, xlMax = -4136, xlMin = -4139, xlSum = -4157, xlUnknown = 1000 }
    public enum XlPivotFieldOrientation { xlHidden = 0, xlRowField = 1, xlColumnField = 2, xlPageField = 3, xlDataField = 4 }
    public enum XlPivotTableSourceType { xlDatabase = 1, xlExternal = 2, xlConsolidation = 3, xlScenario = 4, xlPivotTable = -4148 }

    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetCalculateEventHandler(object Sh);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);

    public delegate void WorkbookEvents_OpenEventHandler();
    public delegate void WorkbookEvents_DeactivateEventHandler();
    public delegate void WorkbookEvents_BeforeSaveEventHandler(bool SaveAsUI, ref bool Cancel);
    public delegate void WorkbookEvents_BeforeCloseEventHandler(ref bool Cancel);
    public delegate void WorkbookEvents_SheetActivateEventHandler(object Sh);
    public delegate void WorkbookEvents_SheetCalculateEventHandler(object Sh);
    public delegate void WorkbookEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void WorkbookEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void WorkbookEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void WorkbookEvents_SheetBeforeDoubleClickEventHandler(object Sh, Range Target, ref bool Cancel);
}
