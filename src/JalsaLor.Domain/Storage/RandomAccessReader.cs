namespace JalsaLor.Domain.Storage;

/// <summary>Читает байты объекта или файла с указанного смещения; возвращает число прочитанных байтов, 0 — конец.</summary>
public delegate ValueTask<int> RandomAccessReader(long offset, Memory<byte> buffer, CancellationToken cancellationToken);
