using System;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MonoScan
{
  /// <summary>Виджет для рисования зоновых графиков.</summary>
  public class ZoneGraph : Control
  {
    // Параметры кисти зоны
    private class ZonePaint
    {
        public string captionText;
        public Range range;
        public string minRangeText;
        public string maxRangeText;
        public Range normalRange;
        public string cursorValueText;
    }

    #region Поля класса

    // Длина отметок на оси координат
    const int markLengthPer = 1;

    // Количество шагов при скроллировании вида влево и вправо
    const int stepCount = 10;
    // Среднее расстояние от краёв прямоугольника до графиков, длин строк значений координат, надписей зон - в пикселах
    const int margin = 6;
    // Расстояние от рамки фокуса до рамки виджета - в пикселах
    const int focusMargin = 2;
    // Толщина линий графиков - в пикселах
    const int penWidth = 2;
    // Радиус курсора в пикселах
    const int cursorRadius = 3;

    // Стили класса окна - перерисовка при изменении размеров
    const int CS_VREDRAW = 0x0001;
    const int CS_HREDRAW = 0x0002;

    // Значение "нет данных для зоны"
    public const int NotAvailableValue = Int32.MinValue;

    // Сигнатуры файлов
    private const uint signature2 = 0x3247534D; // MSG2
    private const uint signature1 = 0x3147534D; // MSG1

    // Список допустимых значений временно́го масштаба
    static int[] timeDurations = new int[] {1000, 2000, 5000, 10000, 20000, 50000, 100000, 200000, 500000,
      1000000, 2000000, 5000000};

    // Список цветов для белого фона
    static Color[] whiteColors = new Color[] {Color.Red, Color.MediumSlateBlue, Color.Brown, Color.LimeGreen,
      Color.LightSeaGreen, Color.Black, Color.Blue, Color.DeepPink, Color.MediumOrchid, Color.Orange};

    // Список цветов для чёрного фона
    static Color[] blackColors = new Color[] {Color.Red, Color.MediumSlateBlue, Color.Yellow, Color.LimeGreen,
      Color.LightSeaGreen, Color.White, Color.Blue, Color.DeepPink, Color.MediumOrchid, Color.Orange};

    // Обработчик события Changed объекта ZoneNumeric
    private EventHandler zoneChangedEventHandler;

    // Полоса скроллирования масштаба графика
    private HScrollBar scaleScrollBar;
    // Полоса скроллирования положения графика
    private HScrollBar positionScrollBar;

    // Зоновые параметры
    private int zonesLength;
    private ZoneNumeric[] zones;

    #region Параметры отображения

    // Количество знаков дольной части десятичной дроби в числах, выводимых для времени
    private int timeWeight;
    // Время первого значения
    private int firstTime;
    // Время левого края видимой области
    private int leftTime;
    // Длительность временно́го отрезка графика
    private int timeDuration;
    // Стиль фона - чёрный/белый
    private bool blackBackground;
    // Стиль курсора
    private ZoneGraphCursorType cursorType;
    // Зона детектора
    private int triggerZone;
    // Значение детектора
    private byte triggerValue;

    #endregion

    // Список значений для построения графика - первый индекс задающий зоновый параметр, второй - время
    private int capacity;
    private int valuesCount;
    private int[,] values;
    // Параметры кисти зоны
    private ZonePaint[] zonePaints;

    // Индекс левой границы графика в массиве данных
    private int leftValueIndex;
    // Индекс правой границы графика в массиве данных
    private int rightValueIndex;

    #region Курсор

    // Время курсора
    private int cursorTime;
    // Высота курсора
    private float cursorHeight;

    #endregion

    // Область рисования графика
    private Rectangle graphDrawRectangle;

    // Пул точек для рисования графика
    private System.Drawing.Point[] points;

    #endregion

    #region Конструкторы и инициализаторы

    /// <summary>Создаёт и инициализирует новый экземпляр класса ZoneGraph.</summary>
    public ZoneGraph()
    {
      InitializeComponent();

      blackBackground = false;

      zonesLength = 0;
      zones = null;
      zonePaints = null;
      zoneChangedEventHandler = new EventHandler(OnZoneChanged);

      timeWeight = 0;

      // Scale index 5 matches the scale bar's starting value and the DefaultValue attributes.
      timeDuration = timeDurations[5];

      firstTime = 0;
      leftTime = 0;
      leftValueIndex = -1;
      rightValueIndex = -1;

      triggerZone = -1;
      triggerValue = 128;

      scaleScrollBar = new HScrollBar();
      scaleScrollBar.Minimum = 0;
      scaleScrollBar.Maximum = timeDurations.Length - 1;
      scaleScrollBar.LargeChange = 1;
      scaleScrollBar.SmallChange = 1;
      scaleScrollBar.Value = 5;
      scaleScrollBar.Scroll += new ScrollEventHandler(scaleScrollBar_Scroll);
      positionScrollBar = new HScrollBar();
      positionScrollBar.Minimum = 0;
      // While there is no data, the position range covers exactly one page starting at 0.
      positionScrollBar.Maximum = timeDuration - 1;
      positionScrollBar.LargeChange = timeDuration;
      positionScrollBar.SmallChange = timeDuration / stepCount;
      positionScrollBar.Value = 0;
      positionScrollBar.Scroll += new ScrollEventHandler(positionScrollBar_Scroll);

      SuspendLayout();
      Controls.Add(scaleScrollBar);
      Controls.Add(positionScrollBar);
      ResumeLayout();

      cursorType = ZoneGraphCursorType.Line;

      cursorTime = -1;
      cursorHeight = 0;

      capacity = 0;
      values = null;
      valuesCount = 0;

      graphDrawRectangle = new Rectangle(0, 0, 0, 0);

      // Line points are drawn in batches of this size; see the plotting loop in OnPaint.
      points = new System.Drawing.Point[256];

      // Double buffering together with painting only in WM_PAINT avoids flicker, since OnPaint
      // redraws the whole control.
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
      ResizeRedraw = true; // Mono ignores the class styles CS_HREDRAW/CS_VREDRAW (CreateParams)
    }

    private void InitializeComponent()
    {
    }

    #endregion

    #region Параметры

    [DefaultValue(null)]
    // Свойство возвращает и устанавливает зоновые параметры
    public ZoneNumeric[] Zones
    {
      get
      {
        return zones;
      }
      set
      {
        // Отсоединяем старый список зоновых параметров
        for (int count = 0; count < zonesLength; ++count)
        {
          zones[count].Changed -= zoneChangedEventHandler;
        }

        // Устанавливаем новый список зоновых параметров
        if (value != null)
        {
          // Устанавливаем количество
          zonesLength = value.Length;
          // Устанавливаем список зон
          zones = value;

          // Формируем и устанавливаем список информационных блоков пера для зон
          zonePaints = new ZonePaint[zonesLength];
          for (int index = 0; index < zonesLength; ++index)
          {
            // Получаем зону
            ZoneNumeric zone = zones[index];

            // Создаём и инициализируем информационный блок пера
            ZonePaint zonePaint = new ZonePaint();
            UpdateZonePaint(zonePaint, zone);

            // Сохраняем информационный блок
            zonePaints[index] = zonePaint;

            // Присоединяем обработчик события изменения
            zone.Changed += zoneChangedEventHandler;
          }
        }
        else
        {
          // Очищаем поля
          zonesLength = 0;
          zones = null;
          zonePaints = null;
        }

        // Очищаем все значения зон
        values = new int[zonesLength + 1, capacity];
        valuesCount = 0;
        leftTime = firstTime;
        leftValueIndex = -1;
        rightValueIndex = -1;
        positionScrollBar.Maximum = firstTime + timeDuration - 1;
        positionScrollBar.Value = firstTime;

        // Обновляем параметры кисти курсора
        if (cursorType == ZoneGraphCursorType.Point && cursorTime != -1)
        {
          UpdatePointCursor();
        }

        // Перерисовываем widget
        Invalidate();
      }
    }

    // Обработчик события Changed объекта ZoneNumeric
    private void OnZoneChanged(Object sender, EventArgs eventArgs)
    {
      // Получаем объект
      ZoneNumeric zone = (ZoneNumeric)sender;

      // Определяем индекс зоны
      int zoneIndex = 0;
      for (; zoneIndex < zonesLength; ++zoneIndex)
      {
        if (zones[zoneIndex] == zone)
        {
          break;
        }
      }
      if (zoneIndex == zonesLength)
      {
        // Only zones attached through Zones or Read are subscribed, so a sender that is not found
        // means a handler was left attached to a zone no longer in the list.
        throw new ArgumentException("Invalid zone object");
      }

      // Обновляем информационный блок пера зоны
      UpdateZonePaint(zonePaints[zoneIndex], zone);

      // Очищаем все значения зоны
      for (int valueIndex = 0; valueIndex < valuesCount; ++valueIndex)
      {
        // Stored values were converted with the zone's old settings, so after a change they are
        // replaced by the "not available" marker rather than shown on the wrong scale.
        values[zoneIndex + 1, valueIndex] = NotAvailableValue;
      }

      // Обновляем параметры кисти курсора
      if (cursorType == ZoneGraphCursorType.Point && cursorTime != -1)
      {
        UpdatePointCursor();
      }

      // Перерисовываем widget
      Invalidate();
    }

    [DefaultValue(0)]
    // Свойство возвращает и устанавливает количество знаков дольной части десятичной дроби в числах, выводимых
    // для времени
    public int TimeWeight
    {
      get
      {
        return timeWeight;
      }
      set
      {
        if (value != timeWeight)
        {
          // Устанавливаем переменную
          timeWeight = value;

          // Перерисовываем widget
          Invalidate();
        }
      }
    }

    [DefaultValue(5)]
    // Свойство возвращает количество возможных значений управляющего параметра значения свойства TimeScale
    public int TimeScaleCount
    {
      get
      {
        return timeDurations.Length;
      }
    }

    [DefaultValue(5)]
    // Свойство возвращает и устанавливает значение, управляющее длиной временно́го отрезка графика
    public int TimeScale
    {
      get
      {
        return scaleScrollBar.Value;
      }
      set
      {
        if (value < 0 || value >= timeDurations.Length)
        {
          throw new ArgumentException("Invalid scale index");
        }
        int newTimeDuration = timeDurations[value];
        // Setting a scale with the same duration changes nothing, not even the bar position.
        if (newTimeDuration != timeDuration)
        {
          // Устанавливаем переменную
          scaleScrollBar.Value = value;
          ScrollScale(newTimeDuration);

          // Перерисовываем widget
          Invalidate();
        }
      }
    }

    [DefaultValue(false)]
    // Свойство возвращает и устанавливает значение определяющее, чёрный фон или белый
    public bool BlackBackground
    {
      get
      {
        return blackBackground;
      }
      set
      {
        if (value != blackBackground)
        {
          // Устанавливаем переменную
          blackBackground = value;

          // Перерисовываем widget
          Invalidate();
        }
      }
    }

    [DefaultValue(ZoneGraphCursorType.Line)]
    // Свойство возвращает и устанавливает вид курсора
    public ZoneGraphCursorType CursorType
    {
      get
      {
        return cursorType;
      }
      set
      {
        if (value != cursorType)
        {
          // Устанавливаем переменную
          cursorType = value;

          // Обновляем параметры кисти курсора
          if (cursorTime != -1)
          {
            if (cursorType == ZoneGraphCursorType.Point)
            {
              UpdatePointCursor();
            }

            // Repaint only when the cursor lies on the visible page, since nothing else changes on
            // screen.
            if (cursorTime >= leftTime && cursorTime <= leftTime + timeDuration)
            {
              // Перерисовываем widget
              Invalidate();
            }
          }
        }
      }
    }

    [DefaultValue(-1)]
    // Свойство возвращает и устанавливает индекс зоны детектора
    public int TriggerZone
    {
      get
      {
        return triggerZone;
      }
      set
      {
        // -1 turns the trigger line off; any other value must be a current zone index.
        if (value < -1 || value >= zonesLength)
        {
          throw new ArgumentException("Invalid trigger zone index");
        }
        if (value != triggerZone)
        {
          triggerZone = value;

          // Перерисовываем widget
          Invalidate();
        }
      }
    }

    [DefaultValue((byte)128)]
    // Свойство возвращает и устанавливает значение детектора в зоне
    public byte TriggerValue
    {
      get
      {
        return triggerValue;
      }
      set
      {
        if (value != triggerValue)
        {
          triggerValue = value;

          // Перерисовываем widget
          Invalidate();
        }
      }
    }

    [DefaultValue(0)]
    // Свойство возвращает и устанавливает максимальное количество значений зоновых параметров
    public int Capacity
    {
      get
      {
        return capacity;
      }
      set
      {
        if (value != capacity)
        {
          // Создаём новый массив значений зоновых параметров
          int zonesValuesLength = zonesLength + 1;
          // When shrinking below the stored count, only the oldest samples are kept and the view
          // is pulled back onto the last page of them.
          if (value < valuesCount)
          {
            // Уменьшаем количество значений

            // Создаём массив значений
            int[,] newValues = new int[zonesValuesLength, value];

            // Копируем в него нужные значения
            for (int zoneIndex = 0; zoneIndex < zonesValuesLength; ++zoneIndex)
            {
              for (int valueIndex = 0; valueIndex < value; ++valueIndex)
              {
                newValues[zoneIndex, valueIndex] = values[zoneIndex, valueIndex];
              }
            }
            values = newValues;

            // Устанавливаем значения
            valuesCount = value;
            capacity = value;

            // With no samples kept, the graph is empty as after ClearValues.
            if (value == 0)
            {
              ClearValues();
              return;
            }

            // Сдвигаем левое время
            int lastValueTime = newValues[0, value - 1];
            // This is the end of the last whole page that holds the last sample, with pages of
            // timeDuration counted from firstTime. For example, firstTime 0, timeDuration 5000 and
            // a last time of 12000 give (12000 / 5000 + 1) * 5000 = 15000. A last time of exactly
            // 10000 also gives 15000, so the last sample is never on the right edge.
            int lastTime = firstTime + ((lastValueTime - firstTime) / timeDuration + 1) * timeDuration;
            if (leftTime >= lastTime - timeDuration)
            {
              leftTime = lastTime - timeDuration;

              // Устанавливаем индексы границ графика
              int newLeftValueIndex = GetLeftValuesIndex(0, value - 1, leftTime);
              if (newLeftValueIndex != -1)
              {
                leftValueIndex = newLeftValueIndex;
              }
              else
              {
                leftValueIndex = 0;
              }
              // After pinning to the last page, the page ends at the last kept sample.
              rightValueIndex = value - 1;

              // Устанавливаем значения прокручивания
              positionScrollBar.Value = leftTime;
              positionScrollBar.Maximum = lastTime - 1;
            }
            else
            {
              // Устанавливаем значения прокручивания
              positionScrollBar.Maximum = lastTime - 1;
            }

            // Перерисовываем widget
            Invalidate();
          }
          else
          {
            // Увеличиваем количество значений

            // Создаём массив значений
            int[,] newValues = new int[zonesValuesLength, value];

            // Копируем в него значения
            for (int zoneIndex = 0; zoneIndex < zonesValuesLength; ++zoneIndex)
            {
              for (int valueIndex = 0; valueIndex < valuesCount; ++valueIndex)
              {
                newValues[zoneIndex, valueIndex] = values[zoneIndex, valueIndex];
              }
            }
            values = newValues;

            // Устанавливаем значения
            capacity = value;
          }
        }
      }
    }

    #endregion

    #region Манипулирование данными

    // Метод добавляет в конец списка новый набор значений
    public void AddValues(int time, int[] values)
    {
      // Обрабатываем ошибку
      if (values.Length != zonesLength)
      {
        throw new ArgumentException("Invalid values count");
      }

      // A graph of capacity 0 keeps no values.
      if (capacity == 0)
      {
        return;
      }

      // Проверяем, не вышли ли мы за пределы
      if (valuesCount == capacity)
      {
        // When the buffer is full, writing restarts at index 0 and valuesCount drops to 0 before
        // the increment. The next sample then takes the first-sample path below and becomes the
        // new firstTime.
        valuesCount = 0;
      }

      // Добавляем время
      this.values[0, valuesCount] = time;

      // Добавляем значения
      for (int index = 0; index < values.Length; ++index)
      {
        ZoneNumeric zone = zones[index];
        if (zone.Points != null)
        {
          // Zones with a conversion table store converted values. Their drawing range is converted
          // the same way in UpdateZonePaint, so both stay on one scale.
          this.values[index + 1, valuesCount] = GetPointedValue(zone.Points, values[index]);
        }
        else
        {
          this.values[index + 1, valuesCount] = values[index];
        }
      }

      // Увеличиваем количество
      ++valuesCount;

      // Дополнительные действия
      if (valuesCount > 1)
      {
        // Проверяем, не продвинулись ли за правую границу
        if (time > positionScrollBar.Maximum + 1)
        {
          // Получаем новую правую границу
          int newRightTime = firstTime + ((time - firstTime) / timeDuration + 1) * timeDuration;

          // Проверяем, не находимся ли мы до этого в состоянии скроллирования
          if (leftTime + timeDuration == positionScrollBar.Maximum + 1)
          {
            // Скроллируем вправо
            leftTime += timeDuration;
            leftValueIndex = rightValueIndex;
            rightValueIndex = valuesCount - 1;

            // Устанавливаем значения полосы скроллирования
            positionScrollBar.Maximum = newRightTime - 1;
            positionScrollBar.Value = leftTime;
          }
          else
          {
            // Устанавливаем значения полосы скроллирования
            positionScrollBar.Maximum = newRightTime - 1;
          }
        }
        else if (time <= leftTime + timeDuration)
        {
          // Обновляем правую границу
          rightValueIndex = valuesCount - 1;
        }
      }
      else
      {
        // Регулируем значения
        if (cursorTime != -1)
        {
          // On the first sample the cursor keeps its offset from the start of the record while
          // firstTime moves to the new time.
          cursorTime = cursorTime - firstTime + time;
        }

        // Регулируем значения
        firstTime = time;
        leftTime = time;
        leftValueIndex = 0;
        rightValueIndex = 0;

        // Устанавливаем значения полосы скроллирования
        positionScrollBar.Minimum = time;
        positionScrollBar.Maximum = time + timeDuration - 1;
        positionScrollBar.Value = time;
      }

      // Перерисовываем widget
      Invalidate();
    }

    // Метод устанавливает набор значений по заданному индексу
    public void SetValues(int valuesIndex, int time, int[] values)
    {
      // Обрабатываем ошибку
      if (valuesIndex < 0 || valuesIndex >= capacity)
      {
        throw new ArgumentException("Invalid values index");
      }
      if (values.Length != zonesLength)
      {
        throw new ArgumentException("Invalid values count");
      }

      // Добавляем время
      this.values[0, valuesIndex] = time;

      // Добавляем значения
      for (int index = 0; index < values.Length; ++index)
      {
        ZoneNumeric zone = zones[index];
        if (zone.Points != null)
        {
          this.values[index + 1, valuesIndex] = GetPointedValue(zone.Points, values[index]);
        }
        else
        {
          this.values[index + 1, valuesIndex] = values[index];
        }
      }

      // Проверяем, не записали ли мы значения в следующий за последним индекс
      if (valuesIndex >= valuesCount)
      {
        // Меняем количество
        valuesCount = valuesIndex + 1;

        // Дополнительные действия
        if (valuesCount > 1)
        {
          // Проверяем, не продвинулись ли за правую границу
          if (time > positionScrollBar.Maximum + 1)
          {
            // Получаем новую правую границу
            int newRightTime = firstTime + ((time - firstTime) / timeDuration + 1) * timeDuration;

            // Устанавливаем значения полосы скроллирования
            positionScrollBar.Maximum = newRightTime - 1;
          }
          else if (time <= leftTime + timeDuration)
          {
            // Обновляем правую границу
            rightValueIndex = valuesIndex;
          }
        }
        else
        {
          // Регулируем значения
          if (cursorTime != -1)
          {
            cursorTime = cursorTime - firstTime + time;
          }

          // Регулируем значения
          firstTime = time;
          leftTime = time;
          leftValueIndex = 0;
          rightValueIndex = 0;

          // Устанавливаем значения полосы скроллирования
          positionScrollBar.Minimum = time;
          positionScrollBar.Maximum = time + timeDuration - 1;
          positionScrollBar.Value = time;
        }
      }

      // Перерисовываем widget
      Invalidate();
    }

    // Метод устанавливает, что зона недоступна с текущего момента - для этой зоны записывает значения
    // NotAvailableValue
    public void SetNotAvailable(int zoneIndex)
    {
      // Обрабатываем ошибку
      if (zoneIndex < 0 || zoneIndex >= zonesLength)
      {
        throw new ArgumentException("Invalid zone index");
      }

      // Обходим все значения
      for (int valueIndex = 0; valueIndex < valuesCount; ++valueIndex)
      {
        values[zoneIndex + 1, valueIndex] = NotAvailableValue;
      }

      // Перерисовываем widget
      Invalidate();
    }

    // Метод удаляет все накопленные значения
    public void ClearValues()
    {
      // Удаляем все значения
      valuesCount = 0;
      leftTime = firstTime;
      leftValueIndex = -1;
      rightValueIndex = -1;
      positionScrollBar.Maximum = firstTime + timeDuration - 1;
      positionScrollBar.Value = firstTime;

      // Перерисовываем widget
      Invalidate();
    }

    #endregion

    #region Загрузка и сохранение

    // Метод записывает график в виде таблицы в текстовый файл
    public void Write(TextWriter textWriter)
    {
      // Записываем первую строку с заголовками столбцов
      textWriter.Write("     Time (ms)");
      for (int index = 0; index < zonesLength; ++index)
      {
        ZoneNumeric zone = zones[index];
        ZonePaint zonePaint = zonePaints[index];
        textWriter.Write("; ");
        textWriter.Write(zonePaint.captionText);
        // The header adds the unit only when the caption has no normal band, so the unit never
        // appears twice.
        if (zone.NormalRange.Min == zone.NormalRange.Max && zone.Unit != null)
        {
          textWriter.Write(" ({0})", zone.Unit);
        }
      }

      // Записываем остальные строки с данными
      for (int index = 0; index < valuesCount; ++index)
      {
        // Записываем время
        textWriter.Write("\r\n     ");
        // Export times are relative to the first sample, so the first row is always 0.
        int value = values[0, index] - firstTime;
        textWriter.Write(value);

        // Записываем значения зон
        for (int zoneIndex = 0; zoneIndex < zonesLength; ++zoneIndex)
        {
          ZoneNumeric zone = zones[zoneIndex];
          value = values[zoneIndex + 1, index];
          string valueText;
          if (value != NotAvailableValue)
          {
            valueText = GetValueText(zone.Weight, value);
          }
          else
          {
            valueText = "NA";
          }
          textWriter.Write("; ");
          textWriter.Write(valueText);
        }
      }
    }

    // Метод записывает график в двоичный файл в заранее определённом формате
    public void Write(BinaryWriter binaryWriter)
    {
      binaryWriter.Write(signature2);

      binaryWriter.Write(timeWeight);
      binaryWriter.Write(scaleScrollBar.Value);

      int zonesValueLength = zonesLength + 1;
      binaryWriter.Write(zonesValueLength);

      binaryWriter.Write(valuesCount);

      for (int index = 0; index < zonesLength; ++index)
      {
        ZoneNumeric zone = zones[index];
        // Null strings are written as the text "null". A caption or unit that is literally "null"
        // therefore reads back as null.
        binaryWriter.Write(zone.Caption != null ? zone.Caption : "null");
        binaryWriter.Write(zone.Code);
        binaryWriter.Write(zone.Signed);
        Range range = zone.Range;
        binaryWriter.Write(range.Min);
        binaryWriter.Write(range.Max);
        range = zone.NormalRange;
        binaryWriter.Write(range.Min);
        binaryWriter.Write(range.Max);
        binaryWriter.Write(zone.Weight);
        binaryWriter.Write(zone.Unit != null ? zone.Unit : "null");
        Point[] points = zone.Points;
        if (points != null)
        {
          binaryWriter.Write(points.Length);
          for (int pointIndex = 0; pointIndex < points.Length; ++pointIndex)
          {
            Point point = points[pointIndex];
            binaryWriter.Write(point.X);
            binaryWriter.Write(point.Y);
          }
        }
        else
        {
          // A zone without a table writes a count of 0, and Read turns 0 back into a null table.
          binaryWriter.Write(0);
        }
      }

      // Values are written zone row by zone row, with the time row first. Read fills the array in
      // the same order.
      for (int zonesValueIndex = 0; zonesValueIndex < zonesValueLength; ++zonesValueIndex)
      {
        for (int index = 0; index < valuesCount; ++index)
        {
          binaryWriter.Write(values[zonesValueIndex, index]);
        }
      }
    }

    // Метод читает данные в двоичном предопределённом формате и устанавливает новые зоны, значения зон
    // и параметры отображения графика
    public void Read(BinaryReader binaryReader)
    {
      // Проверяем размер файла
      if (binaryReader.BaseStream.Length < 4)
      {
        throw new IOException("Invalid file format");
      }

      // Читаем сигнатуру формата
      uint signature = binaryReader.ReadUInt32();
      switch (signature)
      {
        case signature1:
        case signature2:
          {
            int newTimeWeight;
            int newScale;
            if (signature == signature2)
            {
              // Читаем и интерпретируем информацию об отображении
              newTimeWeight = binaryReader.ReadInt32();
              newScale = binaryReader.ReadInt32();
            }
            else
            {
              // Устанавливаем отображение по умолчанию
              newTimeWeight = -3;
              newScale = 5;
            }
            if (newScale < 0 || newScale >= timeDurations.Length)
            {
              throw new IOException("Invalid file format");
            }
            int newTimeDuration = timeDurations[newScale];

            // Читаем и интерпретируем информацию о зонах
            int zonesValueLength = binaryReader.ReadInt32();
            int newValuesCount = binaryReader.ReadInt32();
            // Each zone takes at least a byte of the file, and the sample block size is checked
            // against the bytes left, so a damaged count fails here before any large allocation.
            if (zonesValueLength < 1 || zonesValueLength - 1 > GetRemainingLength(binaryReader) || newValuesCount < 0 ||
              (long)zonesValueLength * newValuesCount * sizeof(int) > GetRemainingLength(binaryReader))
            {
              throw new IOException("Invalid file format");
            }
            int newZonesLength = zonesValueLength - 1;
            ZoneNumeric[] newZones;
            if (newZonesLength != 0)
            {
              newZones = new ZoneNumeric[newZonesLength];

              // Читаем информацию о зонах
              int index;
              for (index = 0; index < newZonesLength; ++index)
              {
                ZoneNumeric newZone = new ZoneNumeric();

                // Читаем значения параметров
                string s = binaryReader.ReadString();
                newZone.Caption = s != "null" ? s : null;
                newZone.Code = binaryReader.ReadInt32();
                newZone.Signed = binaryReader.ReadBoolean();
                Range newRange;
                newRange.Min = binaryReader.ReadInt32();
                newRange.Max = binaryReader.ReadInt32();
                newZone.Range = newRange;
                newRange.Min = binaryReader.ReadInt32();
                newRange.Max = binaryReader.ReadInt32();
                newZone.NormalRange = newRange;
                newZone.Weight = binaryReader.ReadInt32();
                s = binaryReader.ReadString();
                newZone.Unit = s != "null" ? s : null;
                int pointsCount = binaryReader.ReadInt32();
                // A points count larger than the remaining bytes allow fails as a format error
                // instead of allocating a huge array.
                if (pointsCount < 0 || (long)pointsCount * 2 * sizeof(int) > GetRemainingLength(binaryReader))
                {
                  throw new IOException("Invalid file format");
                }
                if (pointsCount != 0)
                {
                  Point[] newPoints = new Point[pointsCount];
                  for (int pointIndex = 0; pointIndex < pointsCount; ++pointIndex)
                  {
                    Point point = new Point();
                    point.X = binaryReader.ReadInt32();
                    point.Y = binaryReader.ReadInt32();
                    newPoints[pointIndex] = point;
                  }
                  newZone.Points = newPoints;
                }
                else
                {
                  newZone.Points = null;
                }

                // Сохраняем зону
                newZones[index] = newZone;
              }
            }
            else
            {
              newZones = null;
            }

            // Читаем значения зон
            if ((long)zonesValueLength * newValuesCount * sizeof(int) > GetRemainingLength(binaryReader))
            {
              throw new IOException("Invalid file format");
            }
            int[,] newValues = new int[zonesValueLength, newValuesCount];
            for (int zonesValueIndex = 0; zonesValueIndex < zonesValueLength; ++zonesValueIndex)
            {
              for (int valueIndex = 0; valueIndex < newValuesCount; ++valueIndex)
              {
                newValues[zonesValueIndex, valueIndex] = binaryReader.ReadInt32();
              }
            }

            // Получаем время записей, левое и правое время
            int newFirstTime;
            int newRightTime;
            if (newValuesCount != 0)
            {
              newFirstTime = newValues[0, 0];
              int lastValueTime = newValues[0, newValuesCount - 1];
              newRightTime = newFirstTime + ((lastValueTime - newFirstTime) / newTimeDuration + 1) * newTimeDuration;
            }
            else
            {
              newFirstTime = 0;
              newRightTime = newTimeDuration;
            }

            // Отключаем обработчики событий для старых зон
            for (int index = 0; index < zonesLength; ++index)
            {
              zones[index].Changed -= zoneChangedEventHandler;
            }

            // Устанавливаем зоны
            zonesLength = newZonesLength;
            zones = newZones;
            if (zonesLength != 0)
            {
              // Формируем и устанавливаем список информационных блоков пера для зон
              zonePaints = new ZonePaint[zonesLength];
              for (int index = 0; index < zonesLength; ++index)
              {
                // Получаем зону
                ZoneNumeric zone = zones[index];

                // Создаём и инициализируем информационный блок пера
                ZonePaint zonePaint = new ZonePaint();
                UpdateZonePaint(zonePaint, zone);

                // Сохраняем информационный блок
                zonePaints[index] = zonePaint;

                // Присоединяем обработчик события изменения
                zone.Changed += zoneChangedEventHandler;
              }
            }
            else
            {
              zonePaints = null;
            }

            // Устанавливаем значения параметров отображения
            timeWeight = newTimeWeight;
            timeDuration = newTimeDuration;
            // After loading, capacity equals the loaded count, so the buffer is full and the next
            // AddValues wraps to index 0.
            capacity = newValuesCount;
            values =  newValues;
            valuesCount = newValuesCount;
            firstTime = newFirstTime;
            leftTime = newFirstTime;
            if (newValuesCount != 0)
            {
              leftValueIndex = 0;
              // The first page starts at the first sample and ends at the first sample whose time
              // reaches one page later, or at the last sample.
              int newRightValueIndex = GetRightValuesIndex(0, newValuesCount - 1, leftTime + newTimeDuration);
              if (newRightValueIndex != -1)
              {
                rightValueIndex = newRightValueIndex;
              }
              else
              {
                rightValueIndex = newValuesCount - 1;
              }
            }
            else
            {
              leftValueIndex = 0;
              rightValueIndex = 0;
            }

            // Устанавливаем значения полос скроллирования
            scaleScrollBar.Value = newScale;
            // Minimum is set before Maximum and Value, so Value never falls outside the range
            // during the update.
            positionScrollBar.Minimum = newFirstTime;
            positionScrollBar.Maximum = newRightTime - 1;
            positionScrollBar.LargeChange = newTimeDuration;
            positionScrollBar.SmallChange = newTimeDuration / stepCount;
            positionScrollBar.Value = newFirstTime;

            // Устанавливаем параметры курсора
            cursorTime = -1;
            cursorHeight = 0;

            // Перерисовываем widget
            Invalidate();
          }
          break;

        default:
          // Генерируем исключение
          throw new IOException("Invalid file format");
      }
    }

    #endregion

    // Метод возвращает количество непрочитанных байтов потока
    private static long GetRemainingLength(BinaryReader binaryReader)
    {
      // Bytes left in the stream; used to reject counts that the file cannot hold.
      return binaryReader.BaseStream.Length - binaryReader.BaseStream.Position;
    }

    #region Освобождение неуправляемых ресурсов

    // Метод освобождает неуправляемые ресурсы
    protected override void Dispose(bool disposing)
    {
      // Проверяем, нужно ли освобождать управляемые ресурсы
      if (disposing)
      {
        // Отключаем обработчики событий объектов
        try
        {
          // Exceptions while detaching handlers are swallowed, so base.Dispose still runs.
          for (int index = 0; index < zonesLength; ++index)
          {
            zones[index].Changed -= zoneChangedEventHandler;
          }
        }
        catch
        {
        }
      }

      // Вызываем базовый метод
      base.Dispose(disposing);
    }

    #endregion

    #region Расчёты

    // Метод получает пару значений, определяющих диапазон, на основе информации о зоне и её списке значений
    private void UpdateZonePaint(ZonePaint zonePaint, ZoneNumeric zone)
    {
      // Получаем список значений
      Point[] points = zone.Points;
      if (points != null)
      {
        // В зависимости от относительного положения первой и последней точки находим значения
        if (points[points.Length - 1].Y - points[0].Y > 0)
        {
          zonePaint.range.Min = GetPointedValue(points, zone.Range.Min);
          zonePaint.range.Max = GetPointedValue(points, zone.Range.Max);
          zonePaint.normalRange.Min = GetPointedValue(points, zone.NormalRange.Min);
          zonePaint.normalRange.Max = GetPointedValue(points, zone.NormalRange.Max);
        }
        else
        {
          zonePaint.range.Min = GetPointedValue(points, zone.Range.Max);
          zonePaint.range.Max = GetPointedValue(points, zone.Range.Min);
          zonePaint.normalRange.Min = GetPointedValue(points, zone.NormalRange.Max);
          zonePaint.normalRange.Max = GetPointedValue(points, zone.NormalRange.Min);
        }
      }
      else
      {
        // Устанавливаем значения диапазонов
        zonePaint.range = zone.Range;
        zonePaint.normalRange = zone.NormalRange;
      }

      // Устанавливаем значения строк диапазона
      zonePaint.minRangeText = GetValueText(zone.Weight, zonePaint.range.Min);
      if (zone.Unit != null)
      {
        zonePaint.minRangeText += ' ';
        zonePaint.minRangeText += zone.Unit;
      }
      zonePaint.maxRangeText = GetValueText(zone.Weight, zonePaint.range.Max);
      if (zone.Unit != null)
      {
        zonePaint.maxRangeText += ' ';
        zonePaint.maxRangeText += zone.Unit;
      }

      // Устанавливаем надпись зоны
      zonePaint.captionText = zone.Caption;
      // When a normal band exists, it is shown in the caption with the unit. Write then leaves the
      // unit out of the column header because the caption already carries it.
      if (zonePaint.normalRange.Min != zonePaint.normalRange.Max)
      {
        string unitString;
        if (zone.Unit != null)
        {
          unitString = " " + zone.Unit;
        }
        else
        {
          unitString = "";
        }
        zonePaint.captionText += String.Format(" ({0}..{1}{2})",
          GetValueText(zone.Weight, zonePaint.normalRange.Min), GetValueText(zone.Weight, zonePaint.normalRange.Max),
          unitString);
      }
    }

    #endregion

    #region Обработка события рисования

    // Метод обновляет параметры кисти точечного курсора
    private void UpdatePointCursor()
    {
      // Обходим все зоны
      for (int index = 0; index < zonesLength; ++index)
      {
        // Получаем данные
        ZonePaint zonePaint = zonePaints[index];
        ZoneNumeric zone = zones[index];

        // Получаем значение в точке курсора
        int value;
        if (zonePaint.range.Min != zonePaint.range.Max)
        {
          // The cursor height fraction is mapped linearly onto the zone's drawn range. For
          // example, a height of 0.25 on a range of 0..200 reads 50. With an empty range the
          // minimum is shown.
          value = zonePaint.range.Min + (int)Math.Round(cursorHeight * (zonePaint.range.Max - zonePaint.range.Min));
        }
        else
        {
          value = zonePaint.range.Min;
        }
        string text = GetValueText(zone.Weight, value);
        if (zone.Unit != null)
        {
          text += ' ';
          text += zone.Unit;
        }
        zonePaint.cursorValueText = text;
      }
    }

    // Обработчик события рисования
    protected override void OnPaint(PaintEventArgs pe)
    {
      // Получаем размер виджета и проверяем, осталось ли место для рисования
      Rectangle rect = ClientRectangle;
      if (rect.Width < 2 || rect.Height < 2)
      {
        return;
      }

      // Определяем область для рисования - отступаем на один пиксел от краёв виджета
      Rectangle desRect = new Rectangle(rect.Left + 1, rect.Top + 1, rect.Width - 2, rect.Height - 2);

      // Создаём и настраиваем перо
      using (Pen pen = new Pen(SystemColors.ControlLightLight))
      {
        pen.Color = SystemColors.ControlLightLight;
        pen.LineJoin = LineJoin.Bevel;
        pen.DashStyle = DashStyle.Solid;
        pen.Width = 1.0F;

        // Рисуем рамку
        pe.Graphics.DrawLine(pen, desRect.Left, desRect.Bottom, desRect.Left, desRect.Top);
        pe.Graphics.DrawLine(pen, desRect.Left, desRect.Top, desRect.Right, desRect.Top);
        pen.Color = SystemColors.ControlDark;
        pe.Graphics.DrawLine(pen, desRect.Right, desRect.Top, desRect.Right, desRect.Bottom);
        pe.Graphics.DrawLine(pen, desRect.Right, desRect.Bottom, desRect.Left, desRect.Bottom);

        // Проверяем, осталось ли место для рисования после рамки
        if (desRect.Width < 12 || desRect.Height < 12)
        {
          return;
        }

        // Рисуем рамку фокуса
        if (ShowFocusCues && Focused)
        {
          Rectangle focusRect = new Rectangle(
            desRect.Left + focusMargin,
            desRect.Top + focusMargin,
            desRect.Width - 2 * focusMargin,
            desRect.Height - 2 * focusMargin);
          ControlPaint.DrawFocusRectangle(pe.Graphics, focusRect);
        }

        // Уменьшаем область для рисования на margin со всех сторон
        desRect = new Rectangle(
          desRect.Left + margin,
          desRect.Top + margin,
          desRect.Width - 2 * margin,
          desRect.Height - 2 * margin);
        // Получаем высоту строки
        int rowHeight = (int)Math.Ceiling(pe.Graphics.MeasureString("X", Font).Height);

        // Получаем количество знакомест слева
        int rowCount = Math.Max((zonesLength + 1) / 2, 1);

        // Проверяем, осталось ли место для рисования и надписей и графиков зон
        if (desRect.Height < rowCount * rowHeight)
        {
          return;
        }

        // Формируем массив кистей для надписи зон
        Color[] zoneColors;
        if (blackBackground)
        {
          zoneColors = blackColors;
        }
        else
        {
          zoneColors = whiteColors;
        }
        Brush[] zoneBrushes = new Brush[zonesLength];
        for (int index = 0; index < zoneBrushes.Length; ++index)
        {
          zoneBrushes[index] = new SolidBrush(zoneColors[index % zoneColors.Length]);
        }

        StringFormat textFormat = new StringFormat();

        // Освобождаем кисти надписей зон после использования
        try
        {
          // Получаем ширины надписей зон, значений в точке курсора и времени курсора
          int captionWidth = (int)(0.32F * desRect.Width);
          int cursorValueWidth = (int)(0.15F * desRect.Width);
          int cursorTimeWidth = (int)(0.06F * desRect.Width);
          textFormat.Alignment = StringAlignment.Near;
          textFormat.FormatFlags = StringFormatFlags.NoWrap;

          // Рисуем надписи зон
          Rectangle layoutRect = new Rectangle(desRect.Left, desRect.Top, captionWidth, rowHeight);
          Brush captionBrush = new SolidBrush(SystemColors.WindowText);
          try
          {
            for (int index = 0; index < zonesLength; ++index)
            {
              ZonePaint zonePaint = zonePaints[index];
              DrawZoneString(
                pe.Graphics, zonePaint.captionText, Font, zoneBrushes[index], captionBrush, pen, layoutRect, textFormat);
              // After the last row of the left column, the layout switches to right-aligned text
              // at the top of the right column.
              if (index == rowCount - 1)
              {
                textFormat.Alignment = StringAlignment.Far;
                layoutRect.X = desRect.Right - captionWidth;
                layoutRect.Y = desRect.Top;
                layoutRect.Width = captionWidth;
              }
              else
              {
                layoutRect.Y += rowHeight;
              }
            }
          }
          finally
          {
            // Освобождаем
            captionBrush.Dispose();
          }

          // Проверяем, осталось ли место для рисования и графиков зон
          if (desRect.Height < rowCount * rowHeight + margin)
          {
            return;
          }

          // Получаем максимальный прямоугольник для рисования времени, значений координат по времени и графиков зон
          Rectangle graphAreaRect = new Rectangle(
            desRect.Left, desRect.Top + rowCount * rowHeight + margin, desRect.Width,
            desRect.Height - rowCount * rowHeight - margin);

          // Получаем размер полос прокручивания
          int scrollsSize = positionScrollBar.Height + 1;

          // Проверяем, осталось ли место для рисования графиков зон
          if (graphAreaRect.Height < scrollsSize)
          {
            // Прячем полосы скроллирования
            positionScrollBar.Hide();
            scaleScrollBar.Hide();

            return;
          }

          // Получаем прямоугольник для рисования графиков зон
          Rectangle graphRect = new Rectangle(
            graphAreaRect.X + 1, graphAreaRect.Y + 1, graphAreaRect.Width - 2, graphAreaRect.Height - 1 - scrollsSize);

          // Создаём кисть для рисования фона графика и рисуем его
          Color backColor;
          if (blackBackground)
          {
            backColor = Color.Black;
          }
          else
          {
            backColor = Color.White;
          }
          Brush backBrush = new SolidBrush(backColor);
          try
          {
            pe.Graphics.FillRectangle(backBrush, graphAreaRect);

            // Рисуем рамку графика
            pen.Color = SystemColors.ControlDark;
            pen.DashStyle = DashStyle.Solid;
            pen.Width = 1.0F;
            pe.Graphics.DrawLine(pen, graphAreaRect.Left, graphAreaRect.Bottom, graphAreaRect.Left, graphAreaRect.Top);
            pe.Graphics.DrawLine(pen, graphAreaRect.Left, graphAreaRect.Top, graphAreaRect.Right, graphAreaRect.Top);
            pen.Color = SystemColors.ControlLightLight;
            pe.Graphics.DrawLine(pen, graphAreaRect.Right, graphAreaRect.Top, graphAreaRect.Right, graphAreaRect.Bottom);
            pe.Graphics.DrawLine(pen, graphAreaRect.Right, graphAreaRect.Bottom, graphAreaRect.Left, graphAreaRect.Bottom);

            // Получаем длину основной линии для отсечек на полях координат графика
            int markLength = Math.Min(graphAreaRect.Width, graphAreaRect.Height - scrollsSize) / 100 * markLengthPer;

            // Рисуем отметки на осях графика
            pen.Color = Color.Gray;

            // stepCount divides the graph into ten parts, matching SmallChange and the Ctrl cursor
            // step. The -1 bound keeps a tick from landing on the frame.
            float xStep = (float)graphRect.Width / stepCount;
            for (float x = graphRect.Left + xStep; x< graphRect.Right - 1; x += xStep)
            {
              pe.Graphics.DrawLine(pen, (int)x, graphRect.Top, (int)x, graphRect.Top + markLength);
            }
            for (float x = graphRect.Left + xStep; x< graphRect.Right - 1; x += xStep)
            {
              pe.Graphics.DrawLine(pen, (int)x, graphRect.Bottom - markLength, (int)x, graphRect.Bottom);
            }

            float yStep = (float)graphRect.Height / stepCount;
            for (float y = graphRect.Top + yStep; y< graphRect.Bottom - 1; y += yStep)
            {
              pe.Graphics.DrawLine(pen, graphRect.Left, (int)y, graphRect.Left + markLength, (int)y);
            }
            for (float y = graphRect.Top + yStep; y< graphRect.Bottom - 1; y += yStep)
            {
              pe.Graphics.DrawLine(pen, graphRect.Right - markLength, (int)y, graphRect.Right, (int)y);
            }

            // Рисуем линии детектора
            if (triggerZone >= 0 && triggerZone < zonesLength)
            {
              // The trigger level is drawn on a fixed 0..255 scale, not on the zone's own range,
              // in the trigger zone's colour.
              Range range = new Range(0, 255);
              int triggerY = GetValueY(range, graphRect.Height, triggerValue);
              pen.Color = zoneColors[triggerZone % zoneColors.Length];
              pen.DashPattern = new float[] {1, 6};
              pen.Width = 1.0F;
              pe.Graphics.DrawLine(
                pen, graphRect.Left + markLength, graphRect.Bottom - triggerY,
                graphRect.Right - markLength, graphRect.Bottom - triggerY);
            }

            // Рисуем линии нормального диапазона параметров
            for (int index = 0; index < zonesLength; ++index)
            {
              ZonePaint zonePaint = zonePaints[index];
              if (zonePaint.normalRange.Min != zonePaint.normalRange.Max)
              {
                pen.Color = zoneColors[index % zoneColors.Length];
                pen.DashPattern = new float[] {1, 6};
                pen.Width = 1.0F;
                int rangeY = GetValueY(zonePaint.range, graphRect.Height, zonePaint.normalRange.Min);
                pe.Graphics.DrawLine(
                  pen, graphRect.Left + markLength, graphRect.Bottom - rangeY,
                  graphRect.Right - markLength, graphRect.Bottom - rangeY);
                rangeY = GetValueY(zonePaint.range, graphRect.Height, zonePaint.normalRange.Max);
                pe.Graphics.DrawLine(
                  pen, graphRect.Left + markLength, graphRect.Bottom - rangeY,
                  graphRect.Right - markLength, graphRect.Bottom - rangeY);
              }

              // Устанавливаем значение надписи
              if (cursorType == ZoneGraphCursorType.Line && cursorTime != -1)
              {
                // For the line cursor, every zone's text starts as "NA" on each paint and is
                // replaced only if the plotting loop finds samples around the cursor time. This is
                // why the cursor texts are drawn after the graphs.
                zonePaint.cursorValueText = "NA";
              }
            }

            // Рисуем графики
            if (valuesCount > 1)
            {
              // Получаем правую границу на графике
              int timeRight = leftTime + timeDuration;

              // Отсекаем по координатам
              int  currentLeftValueIndex;
              int currentRightValueIndex;
              if (pe.ClipRectangle.Left > graphRect.Left)
              {
                // Получаем левое время видимой области
                int clipLeftTime = leftTime + (int)((long)timeDuration * (pe.ClipRectangle.Left - graphRect.Left) /
                  graphRect.Width);
                // Searches only within the visible indices. -1 means every visible sample is later
                // than the clip edge, so the visible start is used.
                currentLeftValueIndex = GetLeftValuesIndex(leftValueIndex, rightValueIndex, clipLeftTime);
                if (currentLeftValueIndex == -1)
                {
                  currentLeftValueIndex = leftValueIndex;
                }
              }
              else
              {
                currentLeftValueIndex = leftValueIndex;
              }
              if (pe.ClipRectangle.Right < graphRect.Right)
              {
                // Получаем правое время видимой области
                int clipRightTime = timeRight - (int)((long)timeDuration * (graphRect.Right - pe.ClipRectangle.Right) /
                  graphRect.Width);
                currentRightValueIndex = GetRightValuesIndex(leftValueIndex, rightValueIndex, clipRightTime);
                if (currentRightValueIndex == -1)
                {
                  currentRightValueIndex = rightValueIndex;
                }
              }
              else
              {
                currentRightValueIndex = rightValueIndex;
              }

              // Проверяем, не находимся ли мы за краями вида
              if (currentRightValueIndex != currentLeftValueIndex)
              {
                // Получаем фактор редуцирования
                int reduceFactor = (int)((long)graphRect.Width * (values[0, rightValueIndex] - values[0, leftValueIndex]) /
                  timeDuration / 2);
                if (reduceFactor != 0)
                {
                  // Получаем размер видимой области в значениях массива
                  int visibleValuesLength = rightValueIndex - leftValueIndex + 1;
                  int addLength;
                  if (visibleValuesLength > reduceFactor)
                  {
                    // Устанавливаем шаг прореживания значений
                    addLength = visibleValuesLength / reduceFactor + 1;
                    // Both clipped indices are rounded down to a multiple of addLength counted
                    // from leftValueIndex. A partial repaint then picks the same samples as a full
                    // repaint, so the redrawn piece joins the rest of the line without a visible
                    // kink.
                    currentLeftValueIndex = leftValueIndex + (currentLeftValueIndex - leftValueIndex) /
                      addLength * addLength;
                    currentRightValueIndex = leftValueIndex + (currentRightValueIndex - leftValueIndex) /
                      addLength * addLength;
                    // The right index is pushed one step further, where the data allows, so the
                    // last segment reaches past the clip edge instead of stopping short of it.
                    if (currentRightValueIndex + addLength < valuesCount)
                    {
                      currentRightValueIndex += addLength;
                    }
                  }
                  else
                  {
                    addLength = 1;
                  }

                  // Отсекаем по области графика
                  Region clip = pe.Graphics.Clip;
                  // Lines are clipped to the graph area so points outside the page, and the extra
                  // step added above, do not draw over the frame or the captions. The previous
                  // clip is restored afterwards.
                  pe.Graphics.SetClip(graphRect);

                  // Обходим все значения
                  for (int zoneIndex = 0; zoneIndex < zonesLength; ++zoneIndex)
                  {
                    // Получаем значения пера
                    ZonePaint zonePaint = zonePaints[zoneIndex];
                    pen.Color = zoneColors[zoneIndex % zoneColors.Length];
                    pen.DashStyle = DashStyle.Solid;
                    pen.Width = penWidth;

                    // Создаём массив значений точек для графика и временные переменные
                    System.Drawing.Point point = new System.Drawing.Point();
                    int pointsCount = 0;
                    int currentLastValue = NotAvailableValue;
                    int currentLastTime = 0;

                    // Обходим все значения зоны
                    for (int valueIndex = currentLeftValueIndex; valueIndex <= currentRightValueIndex;
                      valueIndex += addLength)
                    {
                      // Получаем значение
                      int value = values[zoneIndex + 1, valueIndex];
                      if (value != NotAvailableValue)
                      {
                        // Получаем координаты точки графика
                        int time = values[0, valueIndex];
                        point.X = graphRect.Left + GetTimeX(graphRect.Width, time);
                        point.Y = graphRect.Bottom - GetValueY(zonePaint.range, graphRect.Height, value);

                        // Сохраняем точку
                        points[pointsCount] = point;

                        // Показываем линии
                        if (pointsCount == points.Length - 1)
                        {
                          // Рисуем линии
                          pe.Graphics.DrawLines(pen, points);

                          // Начинаем с последней точки
                          points[0] = point;
                          pointsCount = 1;
                        }
                        else
                        {
                          ++pointsCount;
                        }

                        // Вычисляем значение в точке курсора
                        if (cursorType == ZoneGraphCursorType.Line && cursorTime != -1)
                        {
                          if (time > cursorTime)
                          {
                            // The interpolated text is set only when the previous sample exists
                            // and lies before the cursor. A gap resets currentLastValue, so a
                            // cursor inside a gap keeps the "NA" text.
                            if (currentLastValue != NotAvailableValue && currentLastTime < cursorTime)
                            {
                              // Получаем значение в точке курсора
                              int cursorValue = currentLastValue + (int)Math.Round((float)(value - currentLastValue) *
                                (float)(cursorTime - currentLastTime) / (time - currentLastTime));

                              // Получаем зону
                              ZoneNumeric zone = zones[zoneIndex];

                              // Строим строку значения в точке курсора
                              string text = GetValueText(zone.Weight, cursorValue);
                              if (zone.Unit != null)
                              {
                                text += ' ';
                                text += zone.Unit;
                              }

                              // Устанавливаем значение надписи
                              zonePaint.cursorValueText = text;
                            }
                          }
                          else if (time == cursorTime)
                          {
                            // Получаем зону
                            ZoneNumeric zone = zones[zoneIndex];

                            // Строим строку значения в точке курсора
                            string text = GetValueText(zone.Weight, value);
                            if (zone.Unit != null)
                            {
                              text += ' ';
                              text += zone.Unit;
                            }

                            // Устанавливаем значение надписи
                            zonePaint.cursorValueText = text;
                          }
                          currentLastValue = value;
                          currentLastTime = time;
                        }
                      }
                      else
                      {
                        // Рисуем линии
                        DrawLines(pe.Graphics, pen, points, pointsCount);

                        // Ищем следующее значение
                        for (valueIndex += addLength; valueIndex <= currentRightValueIndex; valueIndex += addLength)
                        {
                          if (values[zoneIndex + 1, valueIndex] != NotAvailableValue)
                          {
                            break;
                          }
                        }

                        // Возвращаемся на шаг, чтобы найденное значение обработал следующий проход цикла
                        valueIndex -= addLength;

                        // Сбрасываем счётчик
                        pointsCount = 0;

                        // Обнуляем последнее значение
                        if (cursorType == ZoneGraphCursorType.Line && cursorTime != -1)
                        {
                          // After a gap there is no previous sample to interpolate from, so the
                          // next sample past the cursor cannot produce an interpolated value.
                          currentLastValue = NotAvailableValue;
                        }
                      }
                    }

                    // Рисуем линии
                    DrawLines(pe.Graphics, pen, points, pointsCount);
                  }

                  // Устанавливаем предыдущее значение clip
                  pe.Graphics.Clip = clip;
                  clip.Dispose();
                }
              }
            }

            // Рисуем курсор
            if (cursorTime != -1 && cursorTime >= leftTime && cursorTime <= leftTime + timeDuration)
            {
              // Рисуем надписи зон
              Brush brush = new SolidBrush(SystemColors.WindowText);
              try
              {
                textFormat.Alignment = StringAlignment.Near;
                textFormat.FormatFlags = StringFormatFlags.NoWrap;
                layoutRect = new Rectangle(desRect.Left + captionWidth, desRect.Top, cursorValueWidth, rowHeight);
                for (int index = 0; index < zonesLength; ++index)
                {
                  ZonePaint zonePaint = zonePaints[index];
                  DrawZoneString(
                    pe.Graphics, zonePaint.cursorValueText, Font, zoneBrushes[index], brush, pen, layoutRect, textFormat);
                  if (index == rowCount - 1)
                  {
                    textFormat.Alignment = StringAlignment.Far;
                    layoutRect.X = desRect.Right - captionWidth - cursorValueWidth;
                    layoutRect.Y = desRect.Top;
                    layoutRect.Width = cursorValueWidth;
                  }
                  else
                  {
                    layoutRect.Y += rowHeight;
                  }
                }

                // Записываем обозначающую курсор строку
                string cursorTimeText = GetTimeText(cursorTime - firstTime);
                RectangleF cursorTimeRect = new RectangleF(
                  desRect.Left + captionWidth + cursorValueWidth, desRect.Top + (rowCount - 1) * rowHeight, cursorTimeWidth, rowHeight);
                textFormat.Alignment = StringAlignment.Center;
                pe.Graphics.DrawString(cursorTimeText, Font, brush, cursorTimeRect, textFormat);
              }
              finally
              {
                brush.Dispose();
              }

              // Получаем X кисти курсора
              int cursorX = graphRect.Left + (int)Math.Round(
                (float)(cursorTime - leftTime) * (float)graphRect.Width / (float)timeDuration);

              // Рисуем линию курсора
              pen.Color = (blackBackground ? Color.White : Color.Black);
              pen.DashStyle = DashStyle.Solid;
              pen.Width = 1.0F;
              if (cursorType == ZoneGraphCursorType.Point)
              {
                // Рисуем круглый курсор
                int cursorY = graphRect.Bottom - (int)Math.Round(cursorHeight * graphRect.Height);
                pe.Graphics.DrawArc(
                  pen, cursorX - cursorRadius, cursorY - cursorRadius, 2 * cursorRadius, 2 * cursorRadius, 0, 360);
              }
              else
              {
                // Рисуем линейный курсор
                pe.Graphics.DrawLine(pen, cursorX, graphRect.Top, cursorX, graphRect.Bottom);
              }
            }

            // Проверяем, осталось ли место для рисования строк зон - справа и слева
            if (graphRect.Height >= (2 * rowCount + 1) * rowHeight + 2 * markLength)
            {
              // Создаём кисть для рисования строк координат
              Brush coordinateBrush = new SolidBrush(Color.Gray);
              try
              {
                // Рисуем строки координат графика
                string timeText = GetTimeText(leftTime - firstTime);
                Rectangle timeRect = new Rectangle(graphRect.Left + markLength, (graphRect.Top + graphRect.Bottom - rowHeight) / 2,
                  graphRect.Width / 2 - markLength, rowHeight);
                textFormat.Alignment = StringAlignment.Near;
                textFormat.FormatFlags = StringFormatFlags.NoWrap;
                DrawSolidString(pe.Graphics, timeText, Font, coordinateBrush, backBrush, timeRect, textFormat);

                timeText = GetTimeText(leftTime - firstTime + timeDuration);
                timeRect.X = graphRect.Right - graphRect.Width / 2;
                timeRect.Width = graphRect.Width / 2 - markLength;
                textFormat.Alignment = StringAlignment.Far;
                DrawSolidString(pe.Graphics, timeText, Font, coordinateBrush, backBrush, timeRect, textFormat);
              }
              finally
              {
                coordinateBrush.Dispose();
              }

              // Рисуем строки максимальной и минимальной координат зон
              textFormat.Alignment = StringAlignment.Near;
              textFormat.FormatFlags = StringFormatFlags.NoWrap;
              Rectangle upperRect = new Rectangle(
                graphRect.Left + markLength, graphRect.Top + markLength, graphRect.Width / 2 - markLength, rowHeight);
              Rectangle lowerRect = new Rectangle(graphRect.Left + markLength, 
                graphRect.Bottom - rowCount * rowHeight - markLength, graphRect.Width / 2 - markLength, rowHeight);
              for (int index = 0; index < zonesLength; ++index)
              {
                ZonePaint zonePaint = zonePaints[index];
                DrawSolidString(
                  pe.Graphics, zonePaint.maxRangeText, Font, zoneBrushes[index], backBrush, upperRect, textFormat);
                DrawSolidString(
                  pe.Graphics, zonePaint.minRangeText, Font, zoneBrushes[index], backBrush, lowerRect, textFormat);
                if (index == rowCount - 1)
                {
                  textFormat.Alignment = StringAlignment.Far;
                  upperRect.X = graphRect.Right - graphRect.Width / 2;
                  upperRect.Y = graphRect.Top + markLength;
                  upperRect.Width = graphRect.Width / 2 - markLength;
                  lowerRect.X = graphRect.Right - graphRect.Width / 2;
                  lowerRect.Y = graphRect.Bottom - rowCount * rowHeight - markLength;
                  lowerRect.Width = graphRect.Width / 2 - markLength;
                }
                else
                {
                  upperRect.Y += rowHeight;
                  lowerRect.Y += rowHeight;
                }
              }
            }
          }
          finally
          {
            backBrush.Dispose();
          }

          // Размещаем полосы прокручивания
          int halfScaleScrollWidth = graphRect.Width / 2;
          // The scale bar takes the left half under the graph and the position bar the right half.
          // The height is not set, so each keeps its default height.
          scaleScrollBar.SetBounds(graphRect.Left, graphRect.Bottom + 1, halfScaleScrollWidth + 1, 0, 
            BoundsSpecified.X | BoundsSpecified.Y | BoundsSpecified.Width);
          scaleScrollBar.Show();
          positionScrollBar.SetBounds(graphRect.Left + halfScaleScrollWidth + 1, graphRect.Bottom + 1,
            graphRect.Width - halfScaleScrollWidth, 0, BoundsSpecified.X | BoundsSpecified.Y | BoundsSpecified.Width);
          positionScrollBar.Show();

          // Запоминаем прямоугольник для рисования графика, курсора и боковых надписей
          graphDrawRectangle = graphRect;
        }
        finally
        {
          // Удаляем кисти
          for (int index = 0; index < zoneBrushes.Length; ++index)
          {
            zoneBrushes[index].Dispose();
          }
          textFormat.Dispose();
        }
      }
    }

    #endregion

    #region Обработка событий управления

    // Метод обрабатывает скроллирование полосы скроллирования времени
    private void positionScrollBar_Scroll(object sender, ScrollEventArgs e)
    {
      int newValue = e.NewValue;
      // ThumbTrack and EndScroll are not handled, so dragging the thumb updates the view only when
      // the thumb is released.
      if (newValue != leftTime)
      {
        switch (e.Type)
        {
          case ScrollEventType.SmallIncrement:
          case ScrollEventType.LargeIncrement:
          case ScrollEventType.Last:
            ScrollRight(newValue);

            // Перерисовываем widget
            Invalidate();
            break;

          case ScrollEventType.SmallDecrement:
          case ScrollEventType.LargeDecrement:
          case ScrollEventType.First:
            ScrollLeft(newValue);

            // Перерисовываем widget
            Invalidate();
            break;

          case ScrollEventType.ThumbPosition:
            if (newValue < leftTime)
            {
              ScrollLeft(newValue);
            }
            else
            {
              ScrollRight(newValue);
            }

            // Перерисовываем widget
            Invalidate();
            break;
        }
      }
    }

    // Метод обрабатывает скроллирование полосы скроллирования масштаба
    private void scaleScrollBar_Scroll(object sender, ScrollEventArgs e)
    {
      // The scroll bar range matches timeDurations, so e.NewValue is always a valid index here.
      int newTimeDuration = timeDurations[e.NewValue];
      if (newTimeDuration != timeDuration)
      {
        switch (e.Type)
        {
          case ScrollEventType.SmallDecrement:
          case ScrollEventType.SmallIncrement:
          case ScrollEventType.LargeDecrement:
          case ScrollEventType.LargeIncrement:
          case ScrollEventType.ThumbPosition:
          case ScrollEventType.First:
          case ScrollEventType.Last:
            ScrollScale(newTimeDuration);

            // Перерисовываем widget
            Invalidate();
            break;
        }
      }
    }

    // Метод обрабатывает щелчок
    protected override void OnMouseDown(MouseEventArgs e)
    {
      // Меняем время курсора - левая или обе кнопки
      if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
      {
        // Only a left click inside the last drawn graph area moves the cursor. graphDrawRectangle
        // is empty until the first full paint, so earlier clicks are ignored.
        if (e.X >= graphDrawRectangle.Left && e.X <= graphDrawRectangle.Right && e.Y >= graphDrawRectangle.Top &&
          e.Y <= graphDrawRectangle.Bottom)
        {
          // Получаем время щелчка и высоту курсора
          int newCursorTime = leftTime + (int)((long)(e.X - graphDrawRectangle.Left) * timeDuration /
            graphDrawRectangle.Width);
          // The height is measured from the bottom, so 0 is the bottom edge and 1 the top.
          float newCursorHeight = (float)(graphDrawRectangle.Bottom - e.Y) /
            (float)graphDrawRectangle.Height;
          if (newCursorTime != cursorTime || newCursorHeight != cursorHeight)
          {
            cursorTime = newCursorTime;
            cursorHeight = newCursorHeight;

            if (cursorType == ZoneGraphCursorType.Point)
            {
              UpdatePointCursor();
            }

            // Перерисовываем widget
            Invalidate();
          }
        }
      }

      // Устанавливаем фокус ввода
      if (CanFocus && !Focused)
      {
        Focus();
      }

      // Вызываем базовый метод
      base.OnMouseDown(e);
    }

    #endregion

    #region Создание параметров Widget

    // Доступ к параметрам создания определённого класса Widget
    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams createParams = base.CreateParams;
        // Redraw the whole window on any resize, because every element's position depends on the
        // client size.
        createParams.ClassStyle |= CS_VREDRAW | CS_HREDRAW;
        return createParams;
      }
    }

    #endregion

    #region Обработка событий ввода с клавиатуры

    // Метод обрабатывает события нажатия клавиш
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      // Обрабатываем события без нажатия клавиши Shift
      if (keyData == (Keys.Left | Keys.Control))
      {
        // Скроллируем влево на LargeChange
        if (positionScrollBar.Value > positionScrollBar.Minimum)
        {
          int newValue = positionScrollBar.Value - positionScrollBar.LargeChange;
          if (newValue < positionScrollBar.Minimum)
          {
            newValue = positionScrollBar.Minimum;
          }

          // Устанавливаем новое значение полосы скроллирования
          positionScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollLeft(newValue);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == Keys.Left)
      {
        // Скроллируем влево на SmallChange
        if (positionScrollBar.Value > positionScrollBar.Minimum)
        {
          int newValue = positionScrollBar.Value - positionScrollBar.SmallChange;
          if (newValue < positionScrollBar.Minimum)
          {
            newValue = positionScrollBar.Minimum;
          }

          // Устанавливаем новое значение полосы скроллирования
          positionScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollLeft(newValue);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == (Keys.Right | Keys.Control))
      {
        // Скроллируем вправо на LargeChange
        int lastValue = positionScrollBar.Maximum - positionScrollBar.LargeChange + 1;
        if (positionScrollBar.Value < lastValue)
        {
          int newValue = positionScrollBar.Value + positionScrollBar.LargeChange;
          if (newValue > lastValue)
          {
            newValue = lastValue;
          }

          // Устанавливаем новое значение полосы скроллирования
          positionScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollRight(newValue);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == Keys.Right)
      {
        // Скроллируем вправо на SmallChange
        int lastValue = positionScrollBar.Maximum - positionScrollBar.LargeChange + 1;
        if (positionScrollBar.Value < lastValue)
        {
          int newValue = positionScrollBar.Value + positionScrollBar.SmallChange;
          if (newValue > lastValue)
          {
            newValue = lastValue;
          }

          // Устанавливаем новое значение полосы скроллирования
          positionScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollRight(newValue);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == (Keys.Down | Keys.Control))
      {
        // Уменьшаем масштаб на LargeChange
        if (scaleScrollBar.Value > scaleScrollBar.Minimum)
        {
          int newValue = scaleScrollBar.Value - scaleScrollBar.LargeChange;
          if (newValue < scaleScrollBar.Minimum)
          {
            newValue = scaleScrollBar.Minimum;
          }
          int newTimeDuration = timeDurations[newValue];

          // Устанавливаем новое значение полосы скроллирования
          scaleScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollScale(newTimeDuration);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == Keys.Down)
      {
        // Уменьшаем масштаб на SmallChange
        if (scaleScrollBar.Value > scaleScrollBar.Minimum)
        {
          // Down lowers the scale index, giving a shorter page; Up raises it.
          int newValue = scaleScrollBar.Value - scaleScrollBar.SmallChange;
          if (newValue < scaleScrollBar.Minimum)
          {
            newValue = scaleScrollBar.Minimum;
          }
          int newTimeDuration = timeDurations[newValue];

          // Устанавливаем новое значение полосы скроллирования
          scaleScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollScale(newTimeDuration);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == (Keys.Up | Keys.Control))
      {
        // Увеличиваем масштаб на LargeChange
        int lastValue = scaleScrollBar.Maximum - scaleScrollBar.LargeChange + 1;
        if (scaleScrollBar.Value < lastValue)
        {
          int newValue = scaleScrollBar.Value + scaleScrollBar.LargeChange;
          if (newValue > lastValue)
          {
            newValue = lastValue;
          }
          int newTimeDuration = timeDurations[newValue];

          // Устанавливаем новое значение полосы скроллирования
          scaleScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollScale(newTimeDuration);

          // Перерисовываем widget
          Invalidate();
        }
        return true;
      }
      else if (keyData == Keys.Up)
      {
        // Увеличиваем масштаб на SmallChange
        int lastValue = scaleScrollBar.Maximum - scaleScrollBar.LargeChange + 1;
        if (scaleScrollBar.Value < lastValue)
        {
          int newValue = scaleScrollBar.Value + scaleScrollBar.SmallChange;
          if (newValue > lastValue)
          {
            newValue = lastValue;
          }
          int newTimeDuration = timeDurations[newValue];

          // Устанавливаем новое значение полосы скроллирования
          scaleScrollBar.Value = newValue;

          // Обрабатываем скроллирование
          ScrollScale(newTimeDuration);

          // Перерисовываем widget
          Invalidate();
        }

        return true;
      }

      // Проверяем, что есть курсор времени
      if (cursorTime != -1 && cursorTime >= leftTime && cursorTime <= leftTime + timeDuration)
      {
        // Обрабатываем события с нажатой клавишей Shift
        if (keyData == (Keys.Left | Keys.Shift | Keys.Control))
        {
          // Сдвигаем курсор влево на величину деления
          cursorTime -= timeDuration / stepCount;
          if (cursorTime < leftTime)
          {
            cursorTime = leftTime;
          }

          // Перерисовываем widget
          Invalidate();

          return true;
        }
        else if (keyData == (Keys.Left | Keys.Shift))
        {
          // Сдвигаем курсор влево на один пиксел
          int unitTimeDuration = timeDuration / graphDrawRectangle.Width;
          cursorTime -= unitTimeDuration;
          if (cursorTime < leftTime)
          {
            cursorTime = leftTime;
          }

          // Перерисовываем widget
          Invalidate();

          return true;
        }
        else if (keyData == (Keys.Right | Keys.Shift | Keys.Control))
        {
          // Сдвигаем курсор вправо на величину деления
          cursorTime += timeDuration / stepCount;
          if (cursorTime > leftTime + timeDuration)
          {
            cursorTime = leftTime + timeDuration;
          }

          // Перерисовываем widget
          Invalidate();

          return true;
        }
        else if (keyData == (Keys.Right | Keys.Shift))
        {
          // Сдвигаем курсор вправо на один пиксел
          int unitTimeDuration = timeDuration / graphDrawRectangle.Width;
          cursorTime += unitTimeDuration;
          if (cursorTime > leftTime + timeDuration)
          {
            cursorTime = leftTime + timeDuration;
          }

          // Перерисовываем widget
          Invalidate();

          return true;
        }
        else if (cursorType == ZoneGraphCursorType.Point)
        {
          // Обрабатываем события с нажатой клавишей Shift
          if (keyData == (Keys.Up | Keys.Shift | Keys.Control))
          {
            // Поднимаем курсор на величину деления
            cursorHeight += 0.1F;
            if (cursorHeight > 1)
            {
              cursorHeight = 1;
            }

            // Обновляем параметры кисти курсора
            UpdatePointCursor();

            // Перерисовываем widget
            Invalidate();

            return true;
          }
          else if (keyData == (Keys.Up | Keys.Shift))
          {
            // Поднимаем курсор на один пиксел
            float unitHeight = 1.0F / graphDrawRectangle.Height;
            cursorHeight += unitHeight;
            if (cursorHeight > 1)
            {
              cursorHeight = 1;
            }

            // Обновляем параметры кисти курсора
            UpdatePointCursor();

            // Перерисовываем widget
            Invalidate();

            return true;
          }
          else if (keyData == (Keys.Down | Keys.Shift | Keys.Control))
          {
            // Опускаем курсор на величину деления
            cursorHeight -= 0.1F;
            if (cursorHeight < 0)
            {
              cursorHeight = 0;
            }

            // Обновляем параметры кисти курсора
            UpdatePointCursor();

            // Перерисовываем widget
            Invalidate();

            return true;
          }
          else if (keyData == (Keys.Down | Keys.Shift))
          {
            // Опускаем курсор на один пиксел
            float unitHeight = 1.0F / graphDrawRectangle.Height;
            cursorHeight -= unitHeight;
            if (cursorHeight < 0)
            {
              cursorHeight = 0;
            }

            // Обновляем параметры кисти курсора
            UpdatePointCursor();

            // Перерисовываем widget
            Invalidate();

            return true;
          }
        }
      }

      // Вызываем базовый метод
      return base.ProcessCmdKey(ref msg, keyData);
    }

    #endregion

    #region Обработка событий фокуса

    // Метод обрабатывает событие получения фокуса ввода
    protected override void OnGotFocus(EventArgs e)
    {
      // Проверяем, нужно ли показывать сигналы фокуса ввода
      if (ShowFocusCues)
      {
        // Перерисовываем
        Invalidate();
      }

      // Вызываем базовый метод
      base.OnGotFocus(e);
    }

    // Метод обрабатывает событие потери фокуса ввода
    protected override void OnLostFocus(EventArgs e)
    {
      // Проверяем, нужно ли показывать сигналы фокуса ввода
      if (ShowFocusCues)
      {
        // Перерисовываем
        Invalidate();
      }

      // Вызываем базовый метод
      base.OnLostFocus(e);
    }

    #endregion

    #region Вспомогательные функции

    // Метод скроллирует вид влево
    private void ScrollLeft(int newValue)
    {
      // Устанавливаем время левого края видимой области
      leftTime = newValue;

      // Получаем индекс первого элемента графика
      int newLeftValueIndex = GetLeftValuesIndex(0, leftValueIndex, newValue);
      if (newLeftValueIndex != -1)
      {
        leftValueIndex = newLeftValueIndex;
      }
      else
      {
        leftValueIndex = 0;
      }

      // Получаем индекс последнего элемента графика
      int newRightValueIndex = GetRightValuesIndex(0, rightValueIndex, newValue + timeDuration);
      if (newRightValueIndex != -1)
      {
        rightValueIndex = newRightValueIndex;
      }
    }

    // Метод скроллирует вид вправо
    private void ScrollRight(int newValue)
    {
      // Устанавливаем время левого края видимой области
      leftTime = newValue;

      // Получаем индекс первого элемента графика
      int newLeftValueIndex = GetLeftValuesIndex(leftValueIndex, valuesCount - 1, newValue);
      if (newLeftValueIndex != -1)
      {
        leftValueIndex = newLeftValueIndex;
      }

      // Получаем индекс последнего элемента графика
      int newRightValueIndex = GetRightValuesIndex(rightValueIndex, valuesCount - 1, newValue + timeDuration);
      if (newRightValueIndex != -1)
      {
        rightValueIndex = newRightValueIndex;
      }
      else
      {
        rightValueIndex = valuesCount - 1;
      }
    }

    // Метод изменяет длину видимой части
    private void ScrollScale(int timeDuration)
    {
      // Устанавливаем длину видимой области
      this.timeDuration = timeDuration;

      if (valuesCount != 0)
      {
        // Устанавливаем предельное значение полосы скроллирования
        int lastValueTime = values[0, valuesCount - 1];
        // Same page rounding as in Capacity. The scroll maximum becomes the last tick of the page
        // that holds the last sample, and LargeChange is set below to one page.
        int lastTime = firstTime + ((lastValueTime - firstTime) / timeDuration + 1) * timeDuration;
        positionScrollBar.Maximum = lastTime - 1;

        // Проверяем, не выходит ли новая длина видимой области за правую границу
        if (leftTime > lastTime - timeDuration)
        {
          // Устанавливаем время левого края видимой области и индекс левого значения графика
          leftTime = lastTime - timeDuration;
          int newLeftValueIndex = GetLeftValuesIndex(0, leftValueIndex, leftTime);
          if (newLeftValueIndex != -1)
          {
            leftValueIndex = newLeftValueIndex;
          }
          else
          {
            leftValueIndex = 0;
          }

          // Устанавливаем индекс последнего значения графика
          rightValueIndex = valuesCount - 1;

          // Устанавливаем значение полосы горизонтального скроллирования
          positionScrollBar.Value = leftTime;
        }
        else
        {
          // Получаем индекс последнего значения графика
          int newRightValueIndex = GetRightValuesIndex(leftValueIndex, valuesCount - 1, leftTime + timeDuration);
          if (newRightValueIndex != -1)
          {
            rightValueIndex = newRightValueIndex;
          }
          else
          {
            rightValueIndex = valuesCount - 1;
          }
        }
      }
      else
      {
        positionScrollBar.Maximum = timeDuration - 1;
      }

      // Устанавливаем значения полосы горизонтального прокручивания
      positionScrollBar.LargeChange = timeDuration;
      // Small scroll steps are a tenth of a page, matching the ten tick divisions.
      positionScrollBar.SmallChange = timeDuration / stepCount;
    }

    // Метод рисует строку определённым фоном и кистью
    private void DrawSolidString(Graphics graphics, string s, Font font, Brush brush, Brush backgroundBrush,
      Rectangle layoutRectangle, StringFormat stringFormat)
    {
      SizeF stringSize = new SizeF(layoutRectangle.Width, layoutRectangle.Height);
      // The background is filled only behind the measured text, so tick marks and lines stay
      // visible around short labels.
      stringSize = graphics.MeasureString(s, font, stringSize, stringFormat);
      if (stringFormat.Alignment == StringAlignment.Near)
      {
        graphics.FillRectangle(backgroundBrush, layoutRectangle.Left, layoutRectangle.Top,
          (int)stringSize.Width, (int)stringSize.Height);
      }
      else if (stringFormat.Alignment == StringAlignment.Far)
      {
        graphics.FillRectangle(backgroundBrush, layoutRectangle.Right - stringSize.Width, layoutRectangle.Top,
          (int)stringSize.Width, (int)stringSize.Height);
      }
      else
      {
        graphics.FillRectangle(backgroundBrush,
          (layoutRectangle.Left + layoutRectangle.Right - stringSize.Width) / 2, layoutRectangle.Top, 
          (int)stringSize.Width, (int)stringSize.Height);
      }
      graphics.DrawString(s, font, brush, layoutRectangle, stringFormat);
    }

    // Метод рисует надпись зоны
    private void DrawZoneString(Graphics graphics, string s, Font font, 
      Brush zoneBrush, Brush brush, Pen pen, Rectangle layoutRectangle, StringFormat stringFormat)
    {
      // Рисуем прямоугольник
      int zoneSize = (int)(0.7F * layoutRectangle.Height);
      int size = (int)(1.8F * layoutRectangle.Height);
      // Captions narrower than 1.8 row heights are skipped entirely, since the colour swatch alone
      // takes that much width.
      if (layoutRectangle.Width < size)
      {
        return;
      }
      if (stringFormat.Alignment == StringAlignment.Near)
      {
        Rectangle fillRect = new Rectangle(layoutRectangle.Left, layoutRectangle.Top + 
          (layoutRectangle.Height - zoneSize) / 2, size, zoneSize);
        graphics.FillRectangle(zoneBrush, fillRect);
        pen.Color = SystemColors.ControlDark;
        pen.DashStyle = DashStyle.Solid;
        pen.Width = 1.0F;
        graphics.DrawLine(pen, fillRect.Left, fillRect.Bottom, fillRect.Left, fillRect.Top);
        graphics.DrawLine(pen, fillRect.Left, fillRect.Top, fillRect.Right, fillRect.Top);
        pen.Color = SystemColors.ControlLightLight;
        graphics.DrawLine(pen, fillRect.Right, fillRect.Bottom, fillRect.Right, fillRect.Top);
        graphics.DrawLine(pen, fillRect.Right, fillRect.Bottom, fillRect.Left, fillRect.Bottom);

        // The text starts 5 pixels after the swatch; for right-aligned captions the swatch is on
        // the right and the text ends 5 pixels before it.
        Rectangle textRect = new Rectangle(fillRect.Right + 5, layoutRectangle.Top,
          layoutRectangle.Width - fillRect.Width - 5, layoutRectangle.Height);
        graphics.DrawString(s, font, brush, textRect, stringFormat);
      }
      else if (stringFormat.Alignment == StringAlignment.Far)
      {
        Rectangle fillRect = new Rectangle(layoutRectangle.Right - size, layoutRectangle.Top + 
          (layoutRectangle.Height - zoneSize) / 2, size, zoneSize);
        graphics.FillRectangle(zoneBrush, fillRect);
        pen.Color = SystemColors.ControlDark;
        pen.DashStyle = DashStyle.Solid;
        pen.Width = 1.0F;
        graphics.DrawLine(pen, fillRect.Left, fillRect.Bottom, fillRect.Left, fillRect.Top);
        graphics.DrawLine(pen, fillRect.Left, fillRect.Top, fillRect.Right, fillRect.Top);
        pen.Color = SystemColors.ControlLightLight;
        graphics.DrawLine(pen, fillRect.Right, fillRect.Bottom, fillRect.Right, fillRect.Top);
        graphics.DrawLine(pen, fillRect.Right, fillRect.Bottom, fillRect.Left, fillRect.Bottom);

        Rectangle textRect = new Rectangle(layoutRectangle.Left, layoutRectangle.Top,
          layoutRectangle.Width - fillRect.Width - 5, layoutRectangle.Height);
        graphics.DrawString(s, font, brush, textRect, stringFormat);
      }
    }

    // Метод рисует большое количество линий
    private void DrawLines(Graphics graphics, Pen pen, System.Drawing.Point[] points, int count)
    {
      // Проверяем, есть ли линии
      if (count > 1)
      {
        // Заполняем массив
        System.Drawing.Point point = points[count - 1];
        // DrawLines always draws the whole pool. The unused tail is padded with the last real
        // point, so the extra segments have zero length and the stale points of an earlier batch
        // never appear. With fewer than two points nothing is drawn.
        for (int repIndex = count; repIndex < points.Length; ++repIndex)
        {
          points[repIndex] = point;
        }

        // Рисуем линии
        graphics.DrawLines(pen, points);
      }
    }

    // Метод вычисляет значение, если есть таблица пересчёта
    private int GetPointedValue(Point[] points, int value)
    {
      // The "not available" marker skips conversion so it survives as a gap.
      if (value == NotAvailableValue)
      {
        return NotAvailableValue;
      }
      return Configuration.GetPointedValue(points, value);
    }

    // Метод возвращает строковое представление числового значения
    private string GetValueText(int weight, int value)
    {
      return Configuration.GetValueNumericText(weight, value);
    }

    // Метод возвращает Y значения
    private int GetValueY(Range range, int height, int value)
    {
      int y;
      if (value <= range.Min)
      {
        y = 0;
      }
      else if (value >= range.Max)
      {
        y = height;
      }
      else
      {
        // Values outside the range are clamped to the bottom or top edge. Inside, the mapping is
        // proportional: value 50 in range 0..200 at a height of 400 gives y = 100. The long cast
        // guards the product against overflow.
        y = (int)((long)(value - range.Min) * height / (range.Max - range.Min));
      }
      return y;
    }

    // Метод возвращает строковое представление времени
    private string GetTimeText(int time)
    {
      string s;
      // unit is the number of time ticks per second, 10 to the power -timeWeight. Precision and
      // the suffix follow the page length. For example, timeWeight -3 gives a unit of 1000, so
      // timeDuration 5000 is above 1 * unit but not above 10 * unit; the text uses two decimals,
      // and 2500 shows as "2.50 s".
      float unit = (float)Math.Pow(10, -timeWeight);
      if (timeDuration > 100 * unit)
      {
        s = String.Format("{0:F0} s", time / unit);
      }
      else if (timeDuration > 10 * unit)
      {
        s = String.Format("{0:F1} s", time / unit);
      }
      else if (timeDuration > 1 * unit)
      {
        s = String.Format("{0:F2} s", time / unit);
      }
      else
      {
        unit /= 1000;
        if (timeDuration > 100 * unit)
        {
          s = String.Format("{0:F0} ms", time / unit);
        }
        else if (timeDuration > 10 * unit)
        {
          s = String.Format("{0:F1} ms", time / unit);
        }
        else if (timeDuration > 1 * unit)
        {
          s = String.Format("{0:F2} ms", time / unit);
        }
        else
        {
          unit /= 1000;
          if (timeDuration > 100 * unit)
          {
            s = String.Format("{0:F0} mcs", time / unit);
          }
          else if (timeDuration > 10 * unit)
          {
            s = String.Format("{0:F1} mcs", time / unit);
          }
          else
          {
            s = String.Format("{0:F2} mcs", time / unit);
          }
        }
      }
      return s;
    }

    // Метод возвращает X времени
    private int GetTimeX(int width, int time)
    {
      // The time is converted to a pixel offset from the left edge. Times before leftTime give
      // negative offsets, which the clip region hides.
      return (int)((long)(time - leftTime) * width / timeDuration);
    }

    // Метод возвращает индекс последнего значения с моментом не более заданного
    private int GetLeftValuesIndex(int beginIndex, int endIndex, int time)
    {
      // Проверяем, входит ли элемент beginIndex в интервал
      if (values[0, beginIndex] > time)
      {
        // Возвращаем -1
        return -1;
      }

      // Проверяем, входит ли элемент endIndex в интервал
      if (values[0, endIndex] <= time)
      {
        // Возвращаем endIndex
        return endIndex;
      }

      // Выполняем поиск нужного индекса
      while (endIndex - beginIndex > 1)
      {
        // Вычисляем значение в центральном индексе
        int centerIndex = (beginIndex + endIndex) / 2;
        int value = values[0, centerIndex];
        if (value > time)
        {
          // Устанавливаем конец на центральный индекс
          endIndex = centerIndex;
        }
        else if (value < time)
        {
          // Устанавливаем начало на центральный индекс
          beginIndex = centerIndex;
        }
        else
        {
          // Возвращаем центральный индекс
          return centerIndex;
        }
      }

      // Возвращаем начальный индекс
      return beginIndex;
    }

    // Метод возвращает индекс первого значения с моментом не менее заданного
    private int GetRightValuesIndex(int beginIndex, int endIndex, int time)
    {
      // Проверяем, входит ли элемент beginIndex в интервал
      if (values[0, beginIndex] >= time)
      {
        // Возвращаем beginIndex
        return beginIndex;
      }

      // Проверяем, входит ли элемент endIndex в интервал
      if (values[0, endIndex] < time)
      {
        // Возвращаем -1
        return -1;
      }

      // Выполняем поиск нужного индекса
      while (endIndex - beginIndex > 1)
      {
        // Вычисляем значение в центральном индексе
        int centerIndex = (beginIndex + endIndex) / 2;
        int value = values[0, centerIndex];
        if (value > time)
        {
          // Устанавливаем конец на центральный индекс
          endIndex = centerIndex;
        }
        else if (value < time)
        {
          // Устанавливаем начало на центральный индекс
          beginIndex = centerIndex;
        }
        else
        {
          // Возвращаем центральный индекс
          return centerIndex;
        }
      }

      // Возвращаем конечный индекс
      return endIndex;
    }

    #endregion
  }
}
