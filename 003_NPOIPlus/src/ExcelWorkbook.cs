/*
 * Wraps an NPOI workbook read from a file, holding the open file stream, a formula evaluator and a
 * current sheet. The constructor opens the stream, builds the workbook and evaluator, then selects
 * sheet 0. Both Sheet overloads change CurrentSheet and CurrentSheetNumber only when the sheet is
 * found, and return null otherwise. Dispose drops the references and closes the stream.
 */
using System;
using System.IO;
using NPOI.SS.UserModel;

namespace NPOIPlus {
  /// <summary>
  /// Excelファイルの操作メソッドを提供します。
  /// </summary>
  public class ExcelWorkbook : IDisposable {
    #region フィールド

    /// <summary>
    /// Set once by Dispose(bool), so later Dispose calls do nothing.
    /// </summary>
    private bool disposed = false;

    private FileStream m_filestream = null;

    #endregion


    #region プロパティ

    public IWorkbook Workbook { get; private set; }
    public IFormulaEvaluator Evaluator { get; private set; }
    /// <summary>
    /// Reads the workbook on each access, so it needs an undisposed object because Dispose sets
    /// Workbook to null.
    /// </summary>
    public int SheetCount {
      get {
        return Workbook.NumberOfSheets;
      }
    }
    public int CurrentSheetNumber { get; private set; }
    public Sheet CurrentSheet { get; private set; }

    #endregion


    #region メソッド

    /// <summary>
    /// Excelファイルを開き、先頭シートをカレントに設定します。
    /// </summary>
    /// <param name="filename">開く対象のフルパス名です。</param>
    public ExcelWorkbook(string filename) {
      // The stream stays open for the object's lifetime and is released in Dispose, or at once
      // when the file is not a workbook.
      m_filestream = File.OpenRead(filename);
      try {
        this.Workbook = WorkbookFactory.Create(m_filestream);
      }
      catch {
        m_filestream.Dispose();
        throw;
      }
      this.Evaluator = WorkbookFactory.CreateFormulaEvaluator(this.Workbook);
      // If the workbook has no sheets, Sheet(0) returns null and CurrentSheet stays null.
      this.Sheet(0);
    }

    /// <summary>
    /// 指定したインデックスのシートを返します。
    /// </summary>
    public Sheet Sheet(int index) {
      // An out-of-range index, such as 3 in a three-sheet workbook, returns null and leaves the
      // current sheet unchanged.
      if(index < 0 || index >= Workbook.NumberOfSheets) {
        return null;
      }
      ISheet sheet = Workbook.GetSheetAt(index);
      if(sheet == null) {
        return null;
      }

      this.CurrentSheetNumber = index;
      // Each call builds a new Sheet wrapper, even when the index is already current.
      this.CurrentSheet = new Sheet(sheet, this);

      return this.CurrentSheet;
    }

    /// <summary>
    /// 指定したシート名で検索し、見つかったシートを返します。
    /// </summary>
    public Sheet Sheet(string name) {
      ISheet sheet = Workbook.GetSheet(name);
      if(sheet == null) {
        return null;
      }

      // The index comes from the found sheet, so CurrentSheetNumber matches the sheet that the
      // name lookup returned.
      this.CurrentSheetNumber = Workbook.GetSheetIndex(sheet);
      this.CurrentSheet = new Sheet(sheet, this);

      return this.CurrentSheet;
    }

    #region デストラクタ / Disposeパターン実装

    /// <summary>
    /// デストラクタ
    /// </summary>
    ~ExcelWorkbook() {
      this.Dispose(false);
    }

    /// <summary>
    /// オブジェクト破棄
    /// </summary>
    public void Dispose() {
      this.Dispose(true);
      // The finalizer is skipped once Dispose has run explicitly.
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// リソースの破棄
    /// </summary>
    /// <param name="disposing">マネージドリソース／アンマネージドリソースに関わらず解放処理を行う場合true、アンマネージドリソースのみ解放する場合false</param>
    protected virtual void Dispose(bool disposing) {
      if(!disposed) {
        if(this.Evaluator != null) {
          this.Evaluator = null;
        }

        if(this.Workbook != null) {
          this.Workbook = null;
        }

        if(m_filestream != null) {
          m_filestream.Dispose();
        }
        m_filestream = null;

        disposed = true;
      }

    }

    #endregion // デストラクタ / Disposeパターン実装

    #endregion // メソッド

  }
}
