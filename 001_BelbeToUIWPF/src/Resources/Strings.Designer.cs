namespace BelbeTo.UI.WPF.Resources {
    using System.Globalization;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "10.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        private static global::System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BelbeTo.UI.WPF.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string WindowTitle {
            get {
                return ResourceManager.GetString("WindowTitle", resourceCulture);
            }
        }
        
        public static string WindowTitleFormat {
            get {
                return ResourceManager.GetString("WindowTitleFormat", resourceCulture);
            }
        }
        
        public static string AppTitle {
            get {
                return ResourceManager.GetString("AppTitle", resourceCulture);
            }
        }
        
        public static string AppTitleFormat {
            get {
                return ResourceManager.GetString("AppTitleFormat", resourceCulture);
            }
        }
        
        public static string ButtonEditFormats {
            get {
                return ResourceManager.GetString("ButtonEditFormats", resourceCulture);
            }
        }
        
        public static string ButtonToggleTheme {
            get {
                return ResourceManager.GetString("ButtonToggleTheme", resourceCulture);
            }
        }
        
        public static string ButtonConvert {
            get {
                return ResourceManager.GetString("ButtonConvert", resourceCulture);
            }
        }
        
        public static string ButtonDone {
            get {
                return ResourceManager.GetString("ButtonDone", resourceCulture);
            }
        }
        
        public static string ButtonBrowse {
            get {
                return ResourceManager.GetString("ButtonBrowse", resourceCulture);
            }
        }
        
        public static string ButtonClearLog {
            get {
                return ResourceManager.GetString("ButtonClearLog", resourceCulture);
            }
        }
        
        public static string ButtonAbout {
            get {
                return ResourceManager.GetString("ButtonAbout", resourceCulture);
            }
        }
        
        public static string TooltipHelp {
            get {
                return ResourceManager.GetString("TooltipHelp", resourceCulture);
            }
        }
        
        public static string TooltipTraining {
            get {
                return ResourceManager.GetString("TooltipTraining", resourceCulture);
            }
        }
        
        public static string TooltipEditFormats {
            get {
                return ResourceManager.GetString("TooltipEditFormats", resourceCulture);
            }
        }
        
        public static string TooltipToggleTheme {
            get {
                return ResourceManager.GetString("TooltipToggleTheme", resourceCulture);
            }
        }
        
        public static string TooltipOutputDirectory {
            get {
                return ResourceManager.GetString("TooltipOutputDirectory", resourceCulture);
            }
        }
        
        public static string TooltipBrowseOutput {
            get {
                return ResourceManager.GetString("TooltipBrowseOutput", resourceCulture);
            }
        }
        
        public static string TooltipClearLog {
            get {
                return ResourceManager.GetString("TooltipClearLog", resourceCulture);
            }
        }
        
        public static string TooltipConvert {
            get {
                return ResourceManager.GetString("TooltipConvert", resourceCulture);
            }
        }
        
        public static string TooltipDone {
            get {
                return ResourceManager.GetString("TooltipDone", resourceCulture);
            }
        }
        
        public static string TooltipDropZone {
            get {
                return ResourceManager.GetString("TooltipDropZone", resourceCulture);
            }
        }
        
        public static string DropZoneTitle {
            get {
                return ResourceManager.GetString("DropZoneTitle", resourceCulture);
            }
        }
        
        public static string DropZoneSubtext {
            get {
                return ResourceManager.GetString("DropZoneSubtext", resourceCulture);
            }
        }
        
        public static string DropZoneFilesReady {
            get {
                return ResourceManager.GetString("DropZoneFilesReady", resourceCulture);
            }
        }
        
        public static string DropZoneFilesReadyCount {
            get {
                return ResourceManager.GetString("DropZoneFilesReadyCount", resourceCulture);
            }
        }
        
        public static string DropZoneReadyToDrop {
            get {
                return ResourceManager.GetString("DropZoneReadyToDrop", resourceCulture);
            }
        }
        
        public static string DropZoneClickConvert {
            get {
                return ResourceManager.GetString("DropZoneClickConvert", resourceCulture);
            }
        }
        
        public static string DropZoneReleaseFiles {
            get {
                return ResourceManager.GetString("DropZoneReleaseFiles", resourceCulture);
            }
        }
        
        public static string SectionOptions {
            get {
                return ResourceManager.GetString("SectionOptions", resourceCulture);
            }
        }
        
        public static string SectionConsole {
            get {
                return ResourceManager.GetString("SectionConsole", resourceCulture);
            }
        }
        
        public static string GroupConversionOptions {
            get {
                return ResourceManager.GetString("GroupConversionOptions", resourceCulture);
            }
        }
        
        public static string ConversionLog {
            get {
                return ResourceManager.GetString("ConversionLog", resourceCulture);
            }
        }
        
        public static string GroupOpenAIFeatures {
            get {
                return ResourceManager.GetString("GroupOpenAIFeatures", resourceCulture);
            }
        }
        
        public static string LabelApiKey {
            get {
                return ResourceManager.GetString("LabelApiKey", resourceCulture);
            }
        }
        
        public static string HintApiKey {
            get {
                return ResourceManager.GetString("HintApiKey", resourceCulture);
            }
        }
        
        public static string CheckBoxAiCaptions {
            get {
                return ResourceManager.GetString("CheckBoxAiCaptions", resourceCulture);
            }
        }
        
        public static string TooltipAiCaptions {
            get {
                return ResourceManager.GetString("TooltipAiCaptions", resourceCulture);
            }
        }
        
        public static string CheckBoxRenderMermaid {
            get {
                return ResourceManager.GetString("CheckBoxRenderMermaid", resourceCulture);
            }
        }
        
        public static string CheckBoxRenderMermaidFreeLimit {
            get {
                return ResourceManager.GetString("CheckBoxRenderMermaidFreeLimit", resourceCulture);
            }
        }
        
        public static string TooltipRenderMermaid {
            get {
                return ResourceManager.GetString("TooltipRenderMermaid", resourceCulture);
            }
        }
        
        public static string CheckBoxAutoDiagrams {
            get {
                return ResourceManager.GetString("CheckBoxAutoDiagrams", resourceCulture);
            }
        }
        
        public static string CheckBoxAutoDiagramsFreeLimit {
            get {
                return ResourceManager.GetString("CheckBoxAutoDiagramsFreeLimit", resourceCulture);
            }
        }
        
        public static string CheckBoxStripEmojis {
            get {
                return ResourceManager.GetString("CheckBoxStripEmojis", resourceCulture);
            }
        }
        
        public static string TooltipAutoDiagrams {
            get {
                return ResourceManager.GetString("TooltipAutoDiagrams", resourceCulture);
            }
        }
        
        public static string CheckBoxFollowLinks {
            get {
                return ResourceManager.GetString("CheckBoxFollowLinks", resourceCulture);
            }
        }
        
        public static string TooltipFollowLinks {
            get {
                return ResourceManager.GetString("TooltipFollowLinks", resourceCulture);
            }
        }
        
        public static string CheckBoxPdfExport {
            get {
                return ResourceManager.GetString("CheckBoxPdfExport", resourceCulture);
            }
        }
        
        public static string TooltipPdfExport {
            get {
                return ResourceManager.GetString("TooltipPdfExport", resourceCulture);
            }
        }
        
        public static string TooltipStripEmojis {
            get {
                return ResourceManager.GetString("TooltipStripEmojis", resourceCulture);
            }
        }
        
        public static string CheckBoxAutoPagination {
            get {
                return ResourceManager.GetString("CheckBoxAutoPagination", resourceCulture);
            }
        }
        
        public static string TooltipAutoPagination {
            get {
                return ResourceManager.GetString("TooltipAutoPagination", resourceCulture);
            }
        }
        
        public static string CheckBoxOpenAfter {
            get {
                return ResourceManager.GetString("CheckBoxOpenAfter", resourceCulture);
            }
        }
        
        public static string TooltipOpenAfter {
            get {
                return ResourceManager.GetString("TooltipOpenAfter", resourceCulture);
            }
        }
        
        public static string LabelFormatProfile {
            get {
                return ResourceManager.GetString("LabelFormatProfile", resourceCulture);
            }
        }
        
        public static string HintFormatProfile {
            get {
                return ResourceManager.GetString("HintFormatProfile", resourceCulture);
            }
        }
        
        public static string TooltipFormatProfile {
            get {
                return ResourceManager.GetString("TooltipFormatProfile", resourceCulture);
            }
        }
        
        public static string HelpDocumentStyle {
            get {
                return ResourceManager.GetString("HelpDocumentStyle", resourceCulture);
            }
        }
        
        public static string LabelOutputDirectory {
            get {
                return ResourceManager.GetString("LabelOutputDirectory", resourceCulture);
            }
        }
        
        public static string HintOutputDirectory {
            get {
                return ResourceManager.GetString("HintOutputDirectory", resourceCulture);
            }
        }
        
        public static string LabelLanguage {
            get {
                return ResourceManager.GetString("LabelLanguage", resourceCulture);
            }
        }
        
        public static string TooltipLanguage {
            get {
                return ResourceManager.GetString("TooltipLanguage", resourceCulture);
            }
        }
        
        public static string TooltipAboutButton {
            get {
                return ResourceManager.GetString("TooltipAboutButton", resourceCulture);
            }
        }
        
        public static string WindowTitleAbout {
            get {
                return ResourceManager.GetString("WindowTitleAbout", resourceCulture);
            }
        }
        
        public static string LabelAboutCompany {
            get {
                return ResourceManager.GetString("LabelAboutCompany", resourceCulture);
            }
        }
        
        public static string LabelAboutProduct {
            get {
                return ResourceManager.GetString("LabelAboutProduct", resourceCulture);
            }
        }
        
        public static string LabelAboutCopyrightDetails {
            get {
                return ResourceManager.GetString("LabelAboutCopyrightDetails", resourceCulture);
            }
        }
        
        public static string ButtonAboutClose {
            get {
                return ResourceManager.GetString("ButtonAboutClose", resourceCulture);
            }
        }
        
        public static string AboutNoticesFileMissing {
            get {
                return ResourceManager.GetString("AboutNoticesFileMissing", resourceCulture);
            }
        }
        
        public static string AboutNoticesLoadFailed {
            get {
                return ResourceManager.GetString("AboutNoticesLoadFailed", resourceCulture);
            }
        }
        
        public static string LanguageEnglish {
            get {
                return ResourceManager.GetString("LanguageEnglish", resourceCulture);
            }
        }
        
        public static string LanguageGerman {
            get {
                return ResourceManager.GetString("LanguageGerman", resourceCulture);
            }
        }
        
        public static string LanguageFrench {
            get {
                return ResourceManager.GetString("LanguageFrench", resourceCulture);
            }
        }
        
        public static string LanguageSpanish {
            get {
                return ResourceManager.GetString("LanguageSpanish", resourceCulture);
            }
        }
        
        public static string LanguageJapanese {
            get {
                return ResourceManager.GetString("LanguageJapanese", resourceCulture);
            }
        }
        
        public static string LanguagePortuguese {
            get {
                return ResourceManager.GetString("LanguagePortuguese", resourceCulture);
            }
        }
        
        public static string LanguageChinese {
            get {
                return ResourceManager.GetString("LanguageChinese", resourceCulture);
            }
        }

        public static string StatusReady {
            get {
                return ResourceManager.GetString("StatusReady", resourceCulture);
            }
        }
        
        public static string StatusConverting {
            get {
                return ResourceManager.GetString("StatusConverting", resourceCulture);
            }
        }
        
        public static string StatusComplete {
            get {
                return ResourceManager.GetString("StatusComplete", resourceCulture);
            }
        }
        
        public static string StatusCancelled {
            get {
                return ResourceManager.GetString("StatusCancelled", resourceCulture);
            }
        }
        
        public static string StatusError {
            get {
                return ResourceManager.GetString("StatusError", resourceCulture);
            }
        }
        
        public static string LogAppStarted {
            get {
                return ResourceManager.GetString("LogAppStarted", resourceCulture);
            }
        }
        
        public static string LogNoMarkdownFiles {
            get {
                return ResourceManager.GetString("LogNoMarkdownFiles", resourceCulture);
            }
        }
        
        public static string LogAddedToQueue {
            get {
                return ResourceManager.GetString("LogAddedToQueue", resourceCulture);
            }
        }
        
        public static string LogAlreadyInQueue {
            get {
                return ResourceManager.GetString("LogAlreadyInQueue", resourceCulture);
            }
        }
        
        public static string LogQueueStatus {
            get {
                return ResourceManager.GetString("LogQueueStatus", resourceCulture);
            }
        }
        
        public static string LogDuplicatesSkipped {
            get {
                return ResourceManager.GetString("LogDuplicatesSkipped", resourceCulture);
            }
        }
        
        public static string LogNonMdFilesIgnored {
            get {
                return ResourceManager.GetString("LogNonMdFilesIgnored", resourceCulture);
            }
        }
        
        public static string LogStartingConversion {
            get {
                return ResourceManager.GetString("LogStartingConversion", resourceCulture);
            }
        }
        
        public static string LogProcessingFile {
            get {
                return ResourceManager.GetString("LogProcessingFile", resourceCulture);
            }
        }
        
        public static string LogSuccess {
            get {
                return ResourceManager.GetString("LogSuccess", resourceCulture);
            }
        }
        
        public static string LogFailed {
            get {
                return ResourceManager.GetString("LogFailed", resourceCulture);
            }
        }
        
        public static string LogBatchComplete {
            get {
                return ResourceManager.GetString("LogBatchComplete", resourceCulture);
            }
        }
        
        public static string LogOutputDirSet {
            get {
                return ResourceManager.GetString("LogOutputDirSet", resourceCulture);
            }
        }
        
        public static string LogFormatChanged {
            get {
                return ResourceManager.GetString("LogFormatChanged", resourceCulture);
            }
        }
        
        public static string LogThemeSwitched {
            get {
                return ResourceManager.GetString("LogThemeSwitched", resourceCulture);
            }
        }
        
        public static string LogDark {
            get {
                return ResourceManager.GetString("LogDark", resourceCulture);
            }
        }
        
        public static string LogLight {
            get {
                return ResourceManager.GetString("LogLight", resourceCulture);
            }
        }
        
        public static string LogLanguageChanged {
            get {
                return ResourceManager.GetString("LogLanguageChanged", resourceCulture);
            }
        }

        public static string ProgressReadingMarkdown {
            get {
                return ResourceManager.GetString("ProgressReadingMarkdown", resourceCulture);
            }
        }

        public static string ProgressParsing {
            get {
                return ResourceManager.GetString("ProgressParsing", resourceCulture);
            }
        }

        public static string ProgressRenderingDiagrams {
            get {
                return ResourceManager.GetString("ProgressRenderingDiagrams", resourceCulture);
            }
        }

        public static string ProgressGeneratingDocx {
            get {
                return ResourceManager.GetString("ProgressGeneratingDocx", resourceCulture);
            }
        }

        public static string ProgressExportingPdf {
            get {
                return ResourceManager.GetString("ProgressExportingPdf", resourceCulture);
            }
        }

        public static string ProgressFinalizing {
            get {
                return ResourceManager.GetString("ProgressFinalizing", resourceCulture);
            }
        }

        public static string WindowTitleFormatEditor {
            get {
                return ResourceManager.GetString("WindowTitleFormatEditor", resourceCulture);
            }
        }

        public static string ChipUnsaved {
            get {
                return ResourceManager.GetString("ChipUnsaved", resourceCulture);
            }
        }

        public static string ChipUnsavedTooltip {
            get {
                return ResourceManager.GetString("ChipUnsavedTooltip", resourceCulture);
            }
        }

        public static string ChipValidationError {
            get {
                return ResourceManager.GetString("ChipValidationError", resourceCulture);
            }
        }

        public static string ChipValidationErrorTooltip {
            get {
                return ResourceManager.GetString("ChipValidationErrorTooltip", resourceCulture);
            }
        }

        public static string LabelFormatProfileHeader {
            get {
                return ResourceManager.GetString("LabelFormatProfileHeader", resourceCulture);
            }
        }

        public static string TooltipFormatProfileHeader {
            get {
                return ResourceManager.GetString("TooltipFormatProfileHeader", resourceCulture);
            }
        }

        public static string ButtonDelete {
            get {
                return ResourceManager.GetString("ButtonDelete", resourceCulture);
            }
        }

        public static string TooltipButtonDelete {
            get {
                return ResourceManager.GetString("TooltipButtonDelete", resourceCulture);
            }
        }

        public static string HintSelectProfile {
            get {
                return ResourceManager.GetString("HintSelectProfile", resourceCulture);
            }
        }

        public static string TooltipSelectProfile {
            get {
                return ResourceManager.GetString("TooltipSelectProfile", resourceCulture);
            }
        }

        public static string TabDiagramStyles {
            get {
                return ResourceManager.GetString("TabDiagramStyles", resourceCulture);
            }
        }

        public static string TooltipTabDiagramStyles {
            get {
                return ResourceManager.GetString("TooltipTabDiagramStyles", resourceCulture);
            }
        }

        public static string TabWordStyles {
            get {
                return ResourceManager.GetString("TabWordStyles", resourceCulture);
            }
        }

        public static string TabCategoryAssignments {
            get {
                return ResourceManager.GetString("TabCategoryAssignments", resourceCulture);
            }
        }

        public static string TabPageLayout {
            get {
                return ResourceManager.GetString("TabPageLayout", resourceCulture);
            }
        }

        public static string TabTableStyles {
            get {
                return ResourceManager.GetString("TabTableStyles", resourceCulture);
            }
        }

        public static string TabListStyles {
            get {
                return ResourceManager.GetString("TabListStyles", resourceCulture);
            }
        }

        public static string TabInlineStyles {
            get {
                return ResourceManager.GetString("TabInlineStyles", resourceCulture);
            }
        }
        
        public static string HelpDiagramStylesTitle {
            get {
                return ResourceManager.GetString("HelpDiagramStylesTitle", resourceCulture);
            }
        }

        public static string HelpDiagramStylesLine1 {
            get {
                return ResourceManager.GetString("HelpDiagramStylesLine1", resourceCulture);
            }
        }

        public static string HelpDiagramStylesLine2a {
            get {
                return ResourceManager.GetString("HelpDiagramStylesLine2a", resourceCulture);
            }
        }

        public static string HelpDiagramStylesLine2b {
            get {
                return ResourceManager.GetString("HelpDiagramStylesLine2b", resourceCulture);
            }
        }

        public static string ButtonAdd {
            get {
                return ResourceManager.GetString("ButtonAdd", resourceCulture);
            }
        }

        public static string TooltipAddDiagramStyle {
            get {
                return ResourceManager.GetString("TooltipAddDiagramStyle", resourceCulture);
            }
        }

        public static string TextSelectStyleToEdit {
            get {
                return ResourceManager.GetString("TextSelectStyleToEdit", resourceCulture);
            }
        }

        public static string ButtonDeleteStyle {
            get {
                return ResourceManager.GetString("ButtonDeleteStyle", resourceCulture);
            }
        }

        public static string ExpanderBasicInfo {
            get {
                return ResourceManager.GetString("ExpanderBasicInfo", resourceCulture);
            }
        }

        public static string TooltipBasicInfo {
            get {
                return ResourceManager.GetString("TooltipBasicInfo", resourceCulture);
            }
        }

        public static string HintStyleName {
            get {
                return ResourceManager.GetString("HintStyleName", resourceCulture);
            }
        }

        public static string TooltipStyleName {
            get {
                return ResourceManager.GetString("TooltipStyleName", resourceCulture);
            }
        }

        public static string HintDescription {
            get {
                return ResourceManager.GetString("HintDescription", resourceCulture);
            }
        }

        public static string TooltipDescription {
            get {
                return ResourceManager.GetString("TooltipDescription", resourceCulture);
            }
        }

        public static string HintDiagramKind {
            get {
                return ResourceManager.GetString("HintDiagramKind", resourceCulture);
            }
        }

        public static string TooltipDiagramKind {
            get {
                return ResourceManager.GetString("TooltipDiagramKind", resourceCulture);
            }
        }

        public static string HintDirection {
            get {
                return ResourceManager.GetString("HintDirection", resourceCulture);
            }
        }

        public static string TooltipDirection {
            get {
                return ResourceManager.GetString("TooltipDirection", resourceCulture);
            }
        }

        public static string ExpanderColors {
            get {
                return ResourceManager.GetString("ExpanderColors", resourceCulture);
            }
        }

        public static string TooltipColors {
            get {
                return ResourceManager.GetString("TooltipColors", resourceCulture);
            }
        }

        public static string TooltipOpenColorPicker {
            get {
                return ResourceManager.GetString("TooltipOpenColorPicker", resourceCulture);
            }
        }

        public static string HintPrimaryColor {
            get {
                return ResourceManager.GetString("HintPrimaryColor", resourceCulture);
            }
        }

        public static string TooltipPrimaryColor {
            get {
                return ResourceManager.GetString("TooltipPrimaryColor", resourceCulture);
            }
        }

        public static string HintSecondaryColor {
            get {
                return ResourceManager.GetString("HintSecondaryColor", resourceCulture);
            }
        }

        public static string TooltipSecondaryColor {
            get {
                return ResourceManager.GetString("TooltipSecondaryColor", resourceCulture);
            }
        }

        public static string HintLineColor {
            get {
                return ResourceManager.GetString("HintLineColor", resourceCulture);
            }
        }

        public static string TooltipLineColor {
            get {
                return ResourceManager.GetString("TooltipLineColor", resourceCulture);
            }
        }

        public static string ExpanderRendering {
            get {
                return ResourceManager.GetString("ExpanderRendering", resourceCulture);
            }
        }

        public static string HintScale {
            get {
                return ResourceManager.GetString("HintScale", resourceCulture);
            }
        }

        public static string HintFontSize {
            get {
                return ResourceManager.GetString("HintFontSize", resourceCulture);
            }
        }

        public static string TextSelectParagraphStyleToEdit {
            get {
                return ResourceManager.GetString("TextSelectParagraphStyleToEdit", resourceCulture);
            }
        }

        public static string ExpanderBasicInfoWord {
            get {
                return ResourceManager.GetString("ExpanderBasicInfoWord", resourceCulture);
            }
        }

        public static string HintStyleId {
            get {
                return ResourceManager.GetString("HintStyleId", resourceCulture);
            }
        }

        public static string HintStyleNameWord {
            get {
                return ResourceManager.GetString("HintStyleNameWord", resourceCulture);
            }
        }

        public static string ExpanderFont {
            get {
                return ResourceManager.GetString("ExpanderFont", resourceCulture);
            }
        }

        public static string HintFontFamily {
            get {
                return ResourceManager.GetString("HintFontFamily", resourceCulture);
            }
        }

        public static string HintFontSizeHalfPoints {
            get {
                return ResourceManager.GetString("HintFontSizeHalfPoints", resourceCulture);
            }
        }

        public static string HintColorHex {
            get {
                return ResourceManager.GetString("HintColorHex", resourceCulture);
            }
        }

        public static string CheckBold {
            get {
                return ResourceManager.GetString("CheckBold", resourceCulture);
            }
        }

        public static string CheckItalic {
            get {
                return ResourceManager.GetString("CheckItalic", resourceCulture);
            }
        }

        public static string CheckUnderline {
            get {
                return ResourceManager.GetString("CheckUnderline", resourceCulture);
            }
        }

        public static string ExpanderSpacing {
            get {
                return ResourceManager.GetString("ExpanderSpacing", resourceCulture);
            }
        }

        public static string HintBeforeTwips20 {
            get {
                return ResourceManager.GetString("HintBeforeTwips20", resourceCulture);
            }
        }

        public static string HintAfterTwips20 {
            get {
                return ResourceManager.GetString("HintAfterTwips20", resourceCulture);
            }
        }

        public static string ExpanderAlignment {
            get {
                return ResourceManager.GetString("ExpanderAlignment", resourceCulture);
            }
        }

        public static string AlignmentLeft {
            get {
                return ResourceManager.GetString("AlignmentLeft", resourceCulture);
            }
        }

        public static string AlignmentCenter {
            get {
                return ResourceManager.GetString("AlignmentCenter", resourceCulture);
            }
        }

        public static string AlignmentRight {
            get {
                return ResourceManager.GetString("AlignmentRight", resourceCulture);
            }
        }

        public static string AlignmentBoth {
            get {
                return ResourceManager.GetString("AlignmentBoth", resourceCulture);
            }
        }

        public static string ExpanderIndentation {
            get {
                return ResourceManager.GetString("ExpanderIndentation", resourceCulture);
            }
        }

        public static string HintIndentLeftTwips20 {
            get {
                return ResourceManager.GetString("HintIndentLeftTwips20", resourceCulture);
            }
        }

        public static string HintIndentRightTwips20 {
            get {
                return ResourceManager.GetString("HintIndentRightTwips20", resourceCulture);
            }
        }

        public static string HeaderDiagramStyleAssignments {
            get {
                return ResourceManager.GetString("HeaderDiagramStyleAssignments", resourceCulture);
            }
        }

        public static string TextMapDetectionCategories {
            get {
                return ResourceManager.GetString("TextMapDetectionCategories", resourceCulture);
            }
        }

        public static string HintSelectDiagramStyle {
            get {
                return ResourceManager.GetString("HintSelectDiagramStyle", resourceCulture);
            }
        }

        public static string ExpanderPageSize {
            get {
                return ResourceManager.GetString("ExpanderPageSize", resourceCulture);
            }
        }

        public static string HintWidthTwips {
            get {
                return ResourceManager.GetString("HintWidthTwips", resourceCulture);
            }
        }

        public static string HintHeightTwips {
            get {
                return ResourceManager.GetString("HintHeightTwips", resourceCulture);
            }
        }

        public static string ExpanderMargins {
            get {
                return ResourceManager.GetString("ExpanderMargins", resourceCulture);
            }
        }

        public static string HintLeftTwips {
            get {
                return ResourceManager.GetString("HintLeftTwips", resourceCulture);
            }
        }

        public static string HintRightTwips {
            get {
                return ResourceManager.GetString("HintRightTwips", resourceCulture);
            }
        }

        public static string HintTopTwips {
            get {
                return ResourceManager.GetString("HintTopTwips", resourceCulture);
            }
        }

        public static string HintBottomTwips {
            get {
                return ResourceManager.GetString("HintBottomTwips", resourceCulture);
            }
        }

        public static string ExpanderImageSizing {
            get {
                return ResourceManager.GetString("ExpanderImageSizing", resourceCulture);
            }
        }

        public static string LabelHeroImageWidth {
            get {
                return ResourceManager.GetString("LabelHeroImageWidth", resourceCulture);
            }
        }

        public static string LabelNormalImageWidth {
            get {
                return ResourceManager.GetString("LabelNormalImageWidth", resourceCulture);
            }
        }

        public static string ExpanderBorders {
            get {
                return ResourceManager.GetString("ExpanderBorders", resourceCulture);
            }
        }

        public static string HintBorderStyle {
            get {
                return ResourceManager.GetString("HintBorderStyle", resourceCulture);
            }
        }

        public static string BorderStyleSingle {
            get {
                return ResourceManager.GetString("BorderStyleSingle", resourceCulture);
            }
        }

        public static string BorderStyleDouble {
            get {
                return ResourceManager.GetString("BorderStyleDouble", resourceCulture);
            }
        }

        public static string BorderStyleDashed {
            get {
                return ResourceManager.GetString("BorderStyleDashed", resourceCulture);
            }
        }

        public static string BorderStyleDotted {
            get {
                return ResourceManager.GetString("BorderStyleDotted", resourceCulture);
            }
        }

        public static string BorderStyleNone {
            get {
                return ResourceManager.GetString("BorderStyleNone", resourceCulture);
            }
        }

        public static string HintBorderSizeEighthPoint {
            get {
                return ResourceManager.GetString("HintBorderSizeEighthPoint", resourceCulture);
            }
        }

        public static string HintBorderColorHex {
            get {
                return ResourceManager.GetString("HintBorderColorHex", resourceCulture);
            }
        }

        public static string ExpanderHeaderRow {
            get {
                return ResourceManager.GetString("ExpanderHeaderRow", resourceCulture);
            }
        }

        public static string HintBackgroundColorHex {
            get {
                return ResourceManager.GetString("HintBackgroundColorHex", resourceCulture);
            }
        }

        public static string HintTextColorHex {
            get {
                return ResourceManager.GetString("HintTextColorHex", resourceCulture);
            }
        }

        public static string HintAlignment {
            get {
                return ResourceManager.GetString("HintAlignment", resourceCulture);
            }
        }

        public static string CheckBoldText {
            get {
                return ResourceManager.GetString("CheckBoldText", resourceCulture);
            }
        }

        public static string ExpanderCells {
            get {
                return ResourceManager.GetString("ExpanderCells", resourceCulture);
            }
        }

        public static string HintCellPadding20pt {
            get {
                return ResourceManager.GetString("HintCellPadding20pt", resourceCulture);
            }
        }

        public static string ExpanderTableWidth {
            get {
                return ResourceManager.GetString("ExpanderTableWidth", resourceCulture);
            }
        }

        public static string HintWidthType {
            get {
                return ResourceManager.GetString("HintWidthType", resourceCulture);
            }
        }

        public static string WidthTypePct {
            get {
                return ResourceManager.GetString("WidthTypePct", resourceCulture);
            }
        }

        public static string WidthTypeDxa {
            get {
                return ResourceManager.GetString("WidthTypeDxa", resourceCulture);
            }
        }

        public static string WidthTypeAuto {
            get {
                return ResourceManager.GetString("WidthTypeAuto", resourceCulture);
            }
        }

        public static string HintWidthValue5000 {
            get {
                return ResourceManager.GetString("HintWidthValue5000", resourceCulture);
            }
        }

        public static string ExpanderBulletedLists {
            get {
                return ResourceManager.GetString("ExpanderBulletedLists", resourceCulture);
            }
        }

        public static string HintBulletCharacter {
            get {
                return ResourceManager.GetString("HintBulletCharacter", resourceCulture);
            }
        }

        public static string HintLevel1Indent20pt {
            get {
                return ResourceManager.GetString("HintLevel1Indent20pt", resourceCulture);
            }
        }

        public static string HintHangingIndent {
            get {
                return ResourceManager.GetString("HintHangingIndent", resourceCulture);
            }
        }

        public static string ExpanderNumberedLists {
            get {
                return ResourceManager.GetString("ExpanderNumberedLists", resourceCulture);
            }
        }

        public static string HintNumberFormat {
            get {
                return ResourceManager.GetString("HintNumberFormat", resourceCulture);
            }
        }

        public static string NumberFormatDecimal {
            get {
                return ResourceManager.GetString("NumberFormatDecimal", resourceCulture);
            }
        }

        public static string NumberFormatLowerLetter {
            get {
                return ResourceManager.GetString("NumberFormatLowerLetter", resourceCulture);
            }
        }

        public static string NumberFormatUpperLetter {
            get {
                return ResourceManager.GetString("NumberFormatUpperLetter", resourceCulture);
            }
        }

        public static string NumberFormatLowerRoman {
            get {
                return ResourceManager.GetString("NumberFormatLowerRoman", resourceCulture);
            }
        }

        public static string NumberFormatUpperRoman {
            get {
                return ResourceManager.GetString("NumberFormatUpperRoman", resourceCulture);
            }
        }

        public static string ExpanderInlineCode {
            get {
                return ResourceManager.GetString("ExpanderInlineCode", resourceCulture);
            }
        }

        public static string HintFontSizeHalfPts {
            get {
                return ResourceManager.GetString("HintFontSizeHalfPts", resourceCulture);
            }
        }

        public static string ExpanderHyperlinks {
            get {
                return ResourceManager.GetString("ExpanderHyperlinks", resourceCulture);
            }
        }

        public static string HintLinkColorHex {
            get {
                return ResourceManager.GetString("HintLinkColorHex", resourceCulture);
            }
        }

        public static string CheckUnderlineLinks {
            get {
                return ResourceManager.GetString("CheckUnderlineLinks", resourceCulture);
            }
        }

        public static string ExpanderFormatting {
            get {
                return ResourceManager.GetString("ExpanderFormatting", resourceCulture);
            }
        }

        public static string CheckEnableBold {
            get {
                return ResourceManager.GetString("CheckEnableBold", resourceCulture);
            }
        }

        public static string CheckEnableItalic {
            get {
                return ResourceManager.GetString("CheckEnableItalic", resourceCulture);
            }
        }

        public static string CheckEnableStrikethrough {
            get {
                return ResourceManager.GetString("CheckEnableStrikethrough", resourceCulture);
            }
        }

        public static string FooterSave {
            get {
                return ResourceManager.GetString("FooterSave", resourceCulture);
            }
        }

        public static string FooterSaveAs {
            get {
                return ResourceManager.GetString("FooterSaveAs", resourceCulture);
            }
        }

        public static string FooterClose {
            get {
                return ResourceManager.GetString("FooterClose", resourceCulture);
            }
        }

        public static string HintNumberSuffix {
            get {
                return ResourceManager.GetString("HintNumberSuffix", resourceCulture);
            }
        }

        public static string HeaderDocumentInfo {
            get {
                return ResourceManager.GetString("HeaderDocumentInfo", resourceCulture);
            }
        }

        public static string CheckBoxApplyCoverPage {
            get {
                return ResourceManager.GetString("CheckBoxApplyCoverPage", resourceCulture);
            }
        }

        public static string TooltipApplyCoverPage {
            get {
                return ResourceManager.GetString("TooltipApplyCoverPage", resourceCulture);
            }
        }

        public static string CheckBoxApplyHeadersFooters {
            get {
                return ResourceManager.GetString("CheckBoxApplyHeadersFooters", resourceCulture);
            }
        }

        public static string TooltipApplyHeadersFooters {
            get {
                return ResourceManager.GetString("TooltipApplyHeadersFooters", resourceCulture);
            }
        }

        public static string CheckBoxIncludeTableOfContents {
            get {
                return ResourceManager.GetString("CheckBoxIncludeTableOfContents", resourceCulture);
            }
        }

        public static string TooltipIncludeTableOfContents {
            get {
                return ResourceManager.GetString("TooltipIncludeTableOfContents", resourceCulture);
            }
        }

        public static string CheckBoxIncludeDefaultHeaderFooter {
            get {
                return ResourceManager.GetString("CheckBoxIncludeDefaultHeaderFooter", resourceCulture);
            }
        }

        public static string TooltipIncludeDefaultHeaderFooter {
            get {
                return ResourceManager.GetString("TooltipIncludeDefaultHeaderFooter", resourceCulture);
            }
        }

        public static string LabelDocumentTitle {
            get {
                return ResourceManager.GetString("LabelDocumentTitle", resourceCulture);
            }
        }

        public static string TooltipDocumentTitle {
            get {
                return ResourceManager.GetString("TooltipDocumentTitle", resourceCulture);
            }
        }

        public static string LabelDocumentSubtitle {
            get {
                return ResourceManager.GetString("LabelDocumentSubtitle", resourceCulture);
            }
        }

        public static string LabelDocumentAuthor {
            get {
                return ResourceManager.GetString("LabelDocumentAuthor", resourceCulture);
            }
        }

        public static string LabelDocumentClient {
            get {
                return ResourceManager.GetString("LabelDocumentClient", resourceCulture);
            }
        }

        public static string LabelDocumentVersion {
            get {
                return ResourceManager.GetString("LabelDocumentVersion", resourceCulture);
            }
        }

        public static string LabelDocumentStatus {
            get {
                return ResourceManager.GetString("LabelDocumentStatus", resourceCulture);
            }
        }

        public static string LabelDocumentDate {
            get {
                return ResourceManager.GetString("LabelDocumentDate", resourceCulture);
            }
        }

        public static string HintDocumentDate {
            get {
                return ResourceManager.GetString("HintDocumentDate", resourceCulture);
            }
        }

        public static string LabelProfileName {
            get {
                return ResourceManager.GetString("LabelProfileName", resourceCulture);
            }
        }

        public static string LabelDescription {
            get {
                return ResourceManager.GetString("LabelDescription", resourceCulture);
            }
        }

        public static string HintProfileNameExample {
            get {
                return ResourceManager.GetString("HintProfileNameExample", resourceCulture);
            }
        }

        public static string TextProfileNameHelp {
            get {
                return ResourceManager.GetString("TextProfileNameHelp", resourceCulture);
            }
        }

        public static string TooltipRenameTemplate {
            get {
                return ResourceManager.GetString("TooltipRenameTemplate", resourceCulture);
            }
        }

        public static string TooltipDeleteTemplate {
            get {
                return ResourceManager.GetString("TooltipDeleteTemplate", resourceCulture);
            }
        }

        public static string HintDescriptionOptional {
            get {
                return ResourceManager.GetString("HintDescriptionOptional", resourceCulture);
            }
        }

        public static string WindowTitleTraining {
            get {
                return ResourceManager.GetString("WindowTitleTraining", resourceCulture);
            }
        }

        public static string TrainingHeaderTitle {
            get {
                return ResourceManager.GetString("TrainingHeaderTitle", resourceCulture);
            }
        }

        public static string TrainingHeaderSubtitle {
            get {
                return ResourceManager.GetString("TrainingHeaderSubtitle", resourceCulture);
            }
        }

        public static string LabelConsensusPercent {
            get {
                return ResourceManager.GetString("LabelConsensusPercent", resourceCulture);
            }
        }

        public static string TooltipConsensusPercent {
            get {
                return ResourceManager.GetString("TooltipConsensusPercent", resourceCulture);
            }
        }

        public static string CheckPreferRecentDocuments {
            get {
                return ResourceManager.GetString("CheckPreferRecentDocuments", resourceCulture);
            }
        }

        public static string TooltipPreferRecentDocuments {
            get {
                return ResourceManager.GetString("TooltipPreferRecentDocuments", resourceCulture);
            }
        }

        public static string CheckCaptureBranding {
            get {
                return ResourceManager.GetString("CheckCaptureBranding", resourceCulture);
            }
        }

        public static string TooltipCaptureBranding {
            get {
                return ResourceManager.GetString("TooltipCaptureBranding", resourceCulture);
            }
        }

        public static string HeaderTrainingDocuments {
            get {
                return ResourceManager.GetString("HeaderTrainingDocuments", resourceCulture);
            }
        }

        public static string TooltipAddTrainingDocuments {
            get {
                return ResourceManager.GetString("TooltipAddTrainingDocuments", resourceCulture);
            }
        }

        public static string LabelWeight {
            get {
                return ResourceManager.GetString("LabelWeight", resourceCulture);
            }
        }

        public static string TooltipDocumentWeight {
            get {
                return ResourceManager.GetString("TooltipDocumentWeight", resourceCulture);
            }
        }

        public static string TooltipQualityScore {
            get {
                return ResourceManager.GetString("TooltipQualityScore", resourceCulture);
            }
        }

        public static string TooltipRemoveTrainingDocument {
            get {
                return ResourceManager.GetString("TooltipRemoveTrainingDocument", resourceCulture);
            }
        }

        public static string TrainingDropHint {
            get {
                return ResourceManager.GetString("TrainingDropHint", resourceCulture);
            }
        }

        public static string TrainingTipPrefix {
            get {
                return ResourceManager.GetString("TrainingTipPrefix", resourceCulture);
            }
        }

        public static string TrainingTipBody {
            get {
                return ResourceManager.GetString("TrainingTipBody", resourceCulture);
            }
        }

        public static string ButtonCloseTraining {
            get {
                return ResourceManager.GetString("ButtonCloseTraining", resourceCulture);
            }
        }

        public static string ButtonCancelTraining {
            get {
                return ResourceManager.GetString("ButtonCancelTraining", resourceCulture);
            }
        }

        public static string ButtonSaveProfile {
            get {
                return ResourceManager.GetString("ButtonSaveProfile", resourceCulture);
            }
        }

        public static string ButtonStartTraining {
            get {
                return ResourceManager.GetString("ButtonStartTraining", resourceCulture);
            }
        }

        public static string TrainingStatusReady {
            get {
                return ResourceManager.GetString("TrainingStatusReady", resourceCulture);
            }
        }

        public static string TrainingStatusInitializing {
            get {
                return ResourceManager.GetString("TrainingStatusInitializing", resourceCulture);
            }
        }

        public static string TrainingStatusProcessing {
            get {
                return ResourceManager.GetString("TrainingStatusProcessing", resourceCulture);
            }
        }
        
        public static string WindowTitleEnterpriseDomain {
            get {
                return ResourceManager.GetString("WindowTitleEnterpriseDomain", resourceCulture);
            }
        }

        public static string MessageEnterpriseDomainPrompt {
            get {
                return ResourceManager.GetString("MessageEnterpriseDomainPrompt", resourceCulture);
            }
        }

        public static string LabelCompanyEmailDomain {
            get {
                return ResourceManager.GetString("LabelCompanyEmailDomain", resourceCulture);
            }
        }

        public static string ErrorInvalidCompanyDomain {
            get {
                return ResourceManager.GetString("ErrorInvalidCompanyDomain", resourceCulture);
            }
        }

        public static string ButtonOK {
            get {
                return ResourceManager.GetString("ButtonOK", resourceCulture);
            }
        }

        public static string ButtonCancel {
            get {
                return ResourceManager.GetString("ButtonCancel", resourceCulture);
            }
        }

        public static string MessageEnterpriseLicenseActivated {
            get {
                return ResourceManager.GetString("MessageEnterpriseLicenseActivated", resourceCulture);
            }
        }

        public static string MessageEnterpriseLicenseFailed {
            get {
                return ResourceManager.GetString("MessageEnterpriseLicenseFailed", resourceCulture);
            }
        }

        public static string LabelLicenseTierEnterprise {
            get {
                return ResourceManager.GetString("LabelLicenseTierEnterprise", resourceCulture);
            }
        }

        public static string WindowTitleDiagramProfileEditor {
            get {
                return ResourceManager.GetString("WindowTitleDiagramProfileEditor", resourceCulture);
            }
        }

        public static string DiagramProfileEditorSubtitle { 
			get { return ResourceManager.GetString("DiagramProfileEditorSubtitle", resourceCulture); } 
		}

        public static string DiagramProfileSelectionHeader { 
			get { return ResourceManager.GetString("DiagramProfileSelectionHeader", resourceCulture); } 
		}

        public static string DiagramProfileTemplatePickerHelp { 
			get { return ResourceManager.GetString("DiagramProfileTemplatePickerHelp", resourceCulture); } 
		}

        public static string DiagramProfileUnsavedSwitchPrompt { 
			get { return ResourceManager.GetString("DiagramProfileUnsavedSwitchPrompt", resourceCulture); } 
		}

		public static string HintDiagramProfileSelect { 
			get { return ResourceManager.GetString("HintDiagramProfileSelect", resourceCulture); } 
		}
        
		public static string HintDiagramProfileDescription { 
			get { return ResourceManager.GetString("HintDiagramProfileDescription", resourceCulture); } 
		}
        
		public static string DiagramProfileAllowedTypesHeader { 
			get { return ResourceManager.GetString("DiagramProfileAllowedTypesHeader", resourceCulture); } 
		}
        
		public static string DiagramProfileAllowedTypesHelp { 
			get { return ResourceManager.GetString("DiagramProfileAllowedTypesHelp", resourceCulture); } 
		}
        
		public static string DiagramProfileMappingHeader { 
			get { return ResourceManager.GetString("DiagramProfileMappingHeader", resourceCulture); } 
		}
        
		public static string DiagramProfileMappingHelp { 
			get { return ResourceManager.GetString("DiagramProfileMappingHelp", resourceCulture); } 
		}

		public static string ButtonSelectAll { 
			get { return ResourceManager.GetString("ButtonSelectAll", resourceCulture); } 
		}

		public static string ButtonDeselectAll { 
			get { return ResourceManager.GetString("ButtonDeselectAll", resourceCulture); } 
		}

		public static string ButtonSaveAs { 
			get { return ResourceManager.GetString("ButtonSaveAs", resourceCulture); } 
		}

		public static string ButtonSave { 
			get { return ResourceManager.GetString("ButtonSave", resourceCulture); } 
		}

		public static string ButtonClose { 
			get { return ResourceManager.GetString("ButtonClose", resourceCulture); } 
		}
        
		public static string DiagramProfileBadgeSystem { 
			get { return ResourceManager.GetString("DiagramProfileBadgeSystem", resourceCulture); } 
		}

		public static string DiagramProfileBadgeUser { 
			get { return ResourceManager.GetString("DiagramProfileBadgeUser", resourceCulture); } 
		}

		public static string DiagramProfileSavedTitle { 
			get { return ResourceManager.GetString("DiagramProfileSavedTitle", resourceCulture); } 
		}

		public static string DiagramProfileSavedMessage { 
			get { return ResourceManager.GetString("DiagramProfileSavedMessage", resourceCulture); } 
		}
		
		public static string DiagramProfileSavedMessageEnterprise {
			get { return ResourceManager.GetString("DiagramProfileSavedMessageEnterprise", resourceCulture); }
		}

		public static string DiagramProfileSavedMessageFallback {
			get { return ResourceManager.GetString("DiagramProfileSavedMessageFallback", resourceCulture); }
		}

		public static string EnterpriseStyleSaveLocalTitle {
			get { return ResourceManager.GetString("EnterpriseStyleSaveLocalTitle", resourceCulture); }
		}

		public static string EnterpriseStyleSaveLocalPrompt {
			get { return ResourceManager.GetString("EnterpriseStyleSaveLocalPrompt", resourceCulture); }
		}

		public static string DiagramProfileCreatedMessage {
			get { return ResourceManager.GetString("DiagramProfileCreatedMessage", resourceCulture); }
		}

		public static string DiagramProfileSaveAsTitle { 
			get { return ResourceManager.GetString("DiagramProfileSaveAsTitle", resourceCulture); } 
		}

		public static string DiagramProfileSaveAsPrompt { 
			get { return ResourceManager.GetString("DiagramProfileSaveAsPrompt", resourceCulture); } 
		}

		public static string DiagramProfileCannotDeleteSystem { 
			get { return ResourceManager.GetString("DiagramProfileCannotDeleteSystem", resourceCulture); } 
		}

		public static string DiagramProfileCannotDeleteTitle { 
			get { return ResourceManager.GetString("DiagramProfileCannotDeleteTitle", resourceCulture); } 
		}

		public static string DiagramProfileConfirmDelete { 
			get { return ResourceManager.GetString("DiagramProfileConfirmDelete", resourceCulture); } 
		}

		public static string DiagramProfileConfirmDeleteTitle { 
			get { return ResourceManager.GetString("DiagramProfileConfirmDeleteTitle", resourceCulture); } 
		}

		public static string DiagramProfileDeletedMessage { 
			get { return ResourceManager.GetString("DiagramProfileDeletedMessage", resourceCulture); } 
		}

		public static string DiagramProfileValidationIssues { 
			get { return ResourceManager.GetString("DiagramProfileValidationIssues", resourceCulture); } 
		}

		public static string DiagramProfileValidationOk { 
			get { return ResourceManager.GetString("DiagramProfileValidationOk", resourceCulture); } 
		}

		public static string DiagramProfileUnsavedPrompt { 
			get { return ResourceManager.GetString("DiagramProfileUnsavedPrompt", resourceCulture); } 
		}

		public static string DiagramProfileUnsavedTitle { 
			get { return ResourceManager.GetString("DiagramProfileUnsavedTitle", resourceCulture); } 
		}

		public static string TooltipConfigureDiagramProfiles { 
			get { return ResourceManager.GetString("TooltipConfigureDiagramProfiles", resourceCulture); } 
		}
        
        public static string LocalApiWindowTitle {
            get { return ResourceManager.GetString("LocalApiWindowTitle", resourceCulture); }
        }

        public static string LocalApiHeaderTitle {
            get { return ResourceManager.GetString("LocalApiHeaderTitle", resourceCulture); }
        }

        public static string LocalApiHeaderSubtitle {
            get { return ResourceManager.GetString("LocalApiHeaderSubtitle", resourceCulture); }
        }

        public static string LocalApiStatusLabel {
            get { return ResourceManager.GetString("LocalApiStatusLabel", resourceCulture); }
        }

        public static string LocalApiLabelHostName {
            get { return ResourceManager.GetString("LocalApiLabelHostName", resourceCulture); }
        }

        public static string LocalApiLabelPort {
            get { return ResourceManager.GetString("LocalApiLabelPort", resourceCulture); }
        }

        public static string LocalApiInvalidPortMessage {
            get { return ResourceManager.GetString("LocalApiInvalidPortMessage", resourceCulture); }
        }

        public static string LocalApiLabelBindMode {
            get { return ResourceManager.GetString("LocalApiLabelBindMode", resourceCulture); }
        }

        public static string LocalApiLabelDefaultStyle {
            get { return ResourceManager.GetString("LocalApiLabelDefaultStyle", resourceCulture); }
        }

        public static string LocalApiLabelDefaultDiagramContext {
            get { return ResourceManager.GetString("LocalApiLabelDefaultDiagramContext", resourceCulture); }
        }

        public static string LocalApiLabelDefaultOutputDirectory {
            get { return ResourceManager.GetString("LocalApiLabelDefaultOutputDirectory", resourceCulture); }
        }

        public static string LocalApiHintOutputDirectoryEmpty {
            get { return ResourceManager.GetString("LocalApiHintOutputDirectoryEmpty", resourceCulture); }
        }

        public static string LocalApiCheckDefaultExportPdf {
            get { return ResourceManager.GetString("LocalApiCheckDefaultExportPdf", resourceCulture); }
        }

        public static string LocalApiCheckStopOnExit {
            get { return ResourceManager.GetString("LocalApiCheckStopOnExit", resourceCulture); }
        }

        public static string LocalApiCheckStartWithWindows {
            get { return ResourceManager.GetString("LocalApiCheckStartWithWindows", resourceCulture); }
        }

        public static string LocalApiLabelBaseUrl {
            get { return ResourceManager.GetString("LocalApiLabelBaseUrl", resourceCulture); }
        }

        public static string LocalApiLabelApiKey {
            get { return ResourceManager.GetString("LocalApiLabelApiKey", resourceCulture); }
        }

        public static string LocalApiApiKeyHint {
            get { return ResourceManager.GetString("LocalApiApiKeyHint", resourceCulture); }
        }

        public static string LocalApiCheckRequireApiKey {
            get { return ResourceManager.GetString("LocalApiCheckRequireApiKey", resourceCulture); }
        }

        public static string LocalApiRestartRequiredHint {
            get { return ResourceManager.GetString("LocalApiRestartRequiredHint", resourceCulture); }
        }

        public static string LocalApiButtonCopyBaseUrl {
            get { return ResourceManager.GetString("LocalApiButtonCopyBaseUrl", resourceCulture); }
        }

        public static string LocalApiButtonCopyApiKey {
            get { return ResourceManager.GetString("LocalApiButtonCopyApiKey", resourceCulture); }
        }

        public static string LocalApiButtonCopyMcpConfig {
            get { return ResourceManager.GetString("LocalApiButtonCopyMcpConfig", resourceCulture); }
        }

        public static string LocalApiButtonCopyPowerApps {
            get { return ResourceManager.GetString("LocalApiButtonCopyPowerApps", resourceCulture); }
        }

        public static string LocalApiButtonRegenerateKey {
            get { return ResourceManager.GetString("LocalApiButtonRegenerateKey", resourceCulture); }
        }

        public static string LocalApiButtonClearApiKey {
            get { return ResourceManager.GetString("LocalApiButtonClearApiKey", resourceCulture); }
        }

        public static string LocalApiButtonHelp {
            get { return ResourceManager.GetString("LocalApiButtonHelp", resourceCulture); }
        }

        public static string LocalApiButtonBrowse {
            get { return ResourceManager.GetString("LocalApiButtonBrowse", resourceCulture); }
        }

        public static string LocalApiButtonStart {
            get { return ResourceManager.GetString("LocalApiButtonStart", resourceCulture); }
        }

        public static string LocalApiButtonStop {
            get { return ResourceManager.GetString("LocalApiButtonStop", resourceCulture); }
        }

        public static string LocalApiButtonClose {
            get { return ResourceManager.GetString("LocalApiButtonClose", resourceCulture); }
        }

        public static string LocalApiConnectorPackageNote {
            get { return ResourceManager.GetString("LocalApiConnectorPackageNote", resourceCulture); }
        }

        public static string LocalApiLicenseProNote {
            get { return ResourceManager.GetString("LocalApiLicenseProNote", resourceCulture); }
        }

        public static string LocalApiLicenseFreeNote {
            get { return ResourceManager.GetString("LocalApiLicenseFreeNote", resourceCulture); }
        }

        public static string LocalApiProRequiredTitle {
            get { return ResourceManager.GetString("LocalApiProRequiredTitle", resourceCulture); }
        }

        public static string LocalApiProRequiredMessage {
            get { return ResourceManager.GetString("LocalApiProRequiredMessage", resourceCulture); }
        }

        public static string LocalApiLicenseEnterpriseNote {
            get { return ResourceManager.GetString("LocalApiLicenseEnterpriseNote", resourceCulture); }
        }

        public static string LocalApiLabelBindAddress {
            get { return ResourceManager.GetString("LocalApiLabelBindAddress", resourceCulture); }
        }

        public static string LocalApiLabelClientAllowlist {
            get { return ResourceManager.GetString("LocalApiLabelClientAllowlist", resourceCulture); }
        }

        public static string LocalApiHintClientAllowlist {
            get { return ResourceManager.GetString("LocalApiHintClientAllowlist", resourceCulture); }
        }

        public static string TooltipLocalApiServer {
            get { return ResourceManager.GetString("TooltipLocalApiServer", resourceCulture); }
        }

        public static string LocalApiEnterpriseSectionTitle {
            get { return ResourceManager.GetString("LocalApiEnterpriseSectionTitle", resourceCulture); }
        }

        public static string LocalApiEnterpriseSectionHint {
            get { return ResourceManager.GetString("LocalApiEnterpriseSectionHint", resourceCulture); }
        }

        public static string LocalApiLabelEnterprisePath {
            get { return ResourceManager.GetString("LocalApiLabelEnterprisePath", resourceCulture); }
        }

        public static string LocalApiHintEnterprisePathEmpty {
            get { return ResourceManager.GetString("LocalApiHintEnterprisePathEmpty", resourceCulture); }
        }

        public static string LocalApiCheckEnableOfflineMirror {
            get { return ResourceManager.GetString("LocalApiCheckEnableOfflineMirror", resourceCulture); }
        }

        public static string LocalApiButtonTestAccess {
            get { return ResourceManager.GetString("LocalApiButtonTestAccess", resourceCulture); }
        }

        public static string LocalApiEnterpriseManagedByIt {
            get { return ResourceManager.GetString("LocalApiEnterpriseManagedByIt", resourceCulture); }
        }

        public static string LocalApiEnterpriseSourceEnvironmentVariable {
            get { return ResourceManager.GetString("LocalApiEnterpriseSourceEnvironmentVariable", resourceCulture); }
        }

        public static string LocalApiEnterpriseSourceProgramData {
            get { return ResourceManager.GetString("LocalApiEnterpriseSourceProgramData", resourceCulture); }
        }

        public static string LocalApiEnterpriseMirrorLastSynced {
            get { return ResourceManager.GetString("LocalApiEnterpriseMirrorLastSynced", resourceCulture); }
        }

        public static string LocalApiEnterpriseMirrorNeverSynced {
            get { return ResourceManager.GetString("LocalApiEnterpriseMirrorNeverSynced", resourceCulture); }
        }

        public static string LocalApiEnterpriseAccessNotConfigured {
            get { return ResourceManager.GetString("LocalApiEnterpriseAccessNotConfigured", resourceCulture); }
        }

        public static string LocalApiEnterpriseAccessUnreachable {
            get { return ResourceManager.GetString("LocalApiEnterpriseAccessUnreachable", resourceCulture); }
        }

        public static string LocalApiEnterpriseAccessReadOnly {
            get { return ResourceManager.GetString("LocalApiEnterpriseAccessReadOnly", resourceCulture); }
        }

        public static string LocalApiEnterpriseAccessReadWrite {
            get { return ResourceManager.GetString("LocalApiEnterpriseAccessReadWrite", resourceCulture); }
        }

        // ── Error Report Window ───────────────────────────────────────────────

        public static string ErrorReportWindowTitle {
            get { return ResourceManager.GetString("ErrorReportWindowTitle", resourceCulture); }
        }

        public static string ErrorReportIntro {
            get { return ResourceManager.GetString("ErrorReportIntro", resourceCulture); }
        }

        public static string ErrorReportTabSummary {
            get { return ResourceManager.GetString("ErrorReportTabSummary", resourceCulture); }
        }

        public static string ErrorReportTabDetails {
            get { return ResourceManager.GetString("ErrorReportTabDetails", resourceCulture); }
        }

        public static string ErrorReportTabAttachments {
            get { return ResourceManager.GetString("ErrorReportTabAttachments", resourceCulture); }
        }

        public static string ErrorReportLabelSubject {
            get { return ResourceManager.GetString("ErrorReportLabelSubject", resourceCulture); }
        }

        public static string ErrorReportLabelCustomerMessage {
            get { return ResourceManager.GetString("ErrorReportLabelCustomerMessage", resourceCulture); }
        }

        public static string ErrorReportLabelEngineeringReport {
            get { return ResourceManager.GetString("ErrorReportLabelEngineeringReport", resourceCulture); }
        }

        public static string ErrorReportAttachmentsHelp {
            get { return ResourceManager.GetString("ErrorReportAttachmentsHelp", resourceCulture); }
        }

        public static string ErrorReportOpenCaseFolder {
            get { return ResourceManager.GetString("ErrorReportOpenCaseFolder", resourceCulture); }
        }

        public static string ErrorReportSendMethodAuto {
            get { return ResourceManager.GetString("ErrorReportSendMethodAuto", resourceCulture); }
        }

        public static string ErrorReportSendMethodDefaultMail {
            get { return ResourceManager.GetString("ErrorReportSendMethodDefaultMail", resourceCulture); }
        }

        public static string ErrorReportSendMethodGmail {
            get { return ResourceManager.GetString("ErrorReportSendMethodGmail", resourceCulture); }
        }

        public static string ErrorReportSendMethodOffice365 {
            get { return ResourceManager.GetString("ErrorReportSendMethodOffice365", resourceCulture); }
        }

        public static string ErrorReportSendMethodClipboard {
            get { return ResourceManager.GetString("ErrorReportSendMethodClipboard", resourceCulture); }
        }

        public static string ErrorReportButtonSend {
            get { return ResourceManager.GetString("ErrorReportButtonSend", resourceCulture); }
        }

        public static string ErrorReportTitleSendReport {
            get { return ResourceManager.GetString("ErrorReportTitleSendReport", resourceCulture); }
        }

        public static string ErrorReportTitleGmail {
            get { return ResourceManager.GetString("ErrorReportTitleGmail", resourceCulture); }
        }

        public static string ErrorReportTitleOffice365 {
            get { return ResourceManager.GetString("ErrorReportTitleOffice365", resourceCulture); }
        }

        public static string ErrorReportTitleClipboard {
            get { return ResourceManager.GetString("ErrorReportTitleClipboard", resourceCulture); }
        }

        public static string ErrorReportTitleInfo {
            get { return ResourceManager.GetString("ErrorReportTitleInfo", resourceCulture); }
        }

        public static string ErrorReportMsgAutoWeb {
            get { return ResourceManager.GetString("ErrorReportMsgAutoWeb", resourceCulture); }
        }

        public static string ErrorReportMsgGmail {
            get { return ResourceManager.GetString("ErrorReportMsgGmail", resourceCulture); }
        }

        public static string ErrorReportMsgOffice365 {
            get { return ResourceManager.GetString("ErrorReportMsgOffice365", resourceCulture); }
        }

        public static string ErrorReportMsgClipboard {
            get { return ResourceManager.GetString("ErrorReportMsgClipboard", resourceCulture); }
        }

        public static string ErrorReportMsgNoCaseFolder {
            get { return ResourceManager.GetString("ErrorReportMsgNoCaseFolder", resourceCulture); }
        }

        public static string ErrorReportMsgLaunchEmailFailed {
            get { return ResourceManager.GetString("ErrorReportMsgLaunchEmailFailed", resourceCulture); }
        }

        public static string ErrorReportMsgOpenCaseFailed {
            get { return ResourceManager.GetString("ErrorReportMsgOpenCaseFailed", resourceCulture); }
        }

        public static string ErrorReportShortComposeLeadEmpty {
            get { return ResourceManager.GetString("ErrorReportShortComposeLeadEmpty", resourceCulture); }
        }

        public static string ErrorReportShortComposeFooter {
            get { return ResourceManager.GetString("ErrorReportShortComposeFooter", resourceCulture); }
        }

        public static string ErrorReportCustomerPromptFeedback {
            get { return ResourceManager.GetString("ErrorReportCustomerPromptFeedback", resourceCulture); }
        }

        public static string ErrorReportCustomerPromptError {
            get { return ResourceManager.GetString("ErrorReportCustomerPromptError", resourceCulture); }
        }

        public static string ErrorReportPrepareFailed {
            get { return ResourceManager.GetString("ErrorReportPrepareFailed", resourceCulture); }
        }

        public static string ErrorReportPrepareFailedTitle {
            get { return ResourceManager.GetString("ErrorReportPrepareFailedTitle", resourceCulture); }
        }

        public static string ErrorReportUnrecoverable {
            get { return ResourceManager.GetString("ErrorReportUnrecoverable", resourceCulture); }
        }

        public static string TooltipReportFeedback {
            get { return ResourceManager.GetString("TooltipReportFeedback", resourceCulture); }
        }

        public static string TooltipManageLicense {
            get { return ResourceManager.GetString("TooltipManageLicense", resourceCulture); }
        }
	}
}
