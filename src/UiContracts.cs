namespace GaltaLia {
/// <summary>
/// Implicit values run from 0 in declaration order, so reordering changes any stored or cast
/// numbers.
/// </summary>
public enum CreateFormat { Zip, SevenZip, Tar, TarGz, TarXz, TarZst, TarBz2 }
public enum ExtractMode { Smart, Here, Folder }

public interface IExtractUi {
  /// <summary>암호가 필요하면 입력을 묻고, 취소하면 null.</summary>
  string AskPassword(string archive, bool wrongBefore);
  /// <summary>이름 충돌 — applyAll이 true로 돌아오면 남은 충돌에도 같은 선택을 적용한다.</summary>
  ConflictAction AskConflict(string target, out bool applyAll);
  void Warn(string message);
}
public enum ConflictAction { Ask, Overwrite, Skip, Rename }
public enum ErrorAction { Skip, SkipAll, Abort }
public interface ICreateUi { ErrorAction OnError(string path, string message); }
}
