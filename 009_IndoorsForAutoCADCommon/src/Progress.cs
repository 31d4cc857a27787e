/*
 * Wraps the AutoCAD progress meter so callers can step toward a total, optionally in budgeted
 * sub-operations. StepProgress clamps steps to the current operation's budget. StopOperation adds
 * any unused budget, and Stop fills the meter to its maximum.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace IndoorsForAutoCAD.Common;

public class Progress : IDisposable
{
  private ProgressMeter _meter;
  private int _maxValue;
  private bool _isInOperation;
  private int _operationLimit;
  private int _operationProgress;
  private int _totalProgress;

  public Progress(string displayText, int maxValue)
  {
    _meter = new ProgressMeter();
    _meter.SetLimit(maxValue);
    _meter.Start(displayText);
    _maxValue = maxValue;
  }

  public void Dispose()
  {
    _meter.Dispose();
  }

  public void Stop()
  {
    if (_totalProgress < _maxValue)
      _meter.MeterProgressUpdate(_maxValue - _totalProgress);

    _meter.Stop();
  }

  public void StartOperation(int limit)
  {
    _isInOperation = true;
    _operationLimit = limit;
    _operationProgress = 0;
  }

  public void StopOperation()
  {
    _isInOperation = false;

    // Unused budget is added on stop: with limit 10 and 6 steps taken, the meter advances by 4
    // more.
    if (_operationProgress < _operationLimit)
    {
      _meter.MeterProgressUpdate(_operationLimit - _operationProgress);
      _totalProgress += _operationLimit - _operationProgress;
    }

    _operationProgress = 0;
    _operationLimit = 0;
  }

  public void StepProgress(int stepCount = 1)
  {
    // Once the total reaches the maximum, further steps only call DoEvents and change nothing.
    if (_totalProgress >= _maxValue)
    {
      ExtensionMethods.DoEvents(1);
      return;
    }

    ExtensionMethods.DoEvents(1);
    if (_isInOperation)
    {
      if (_operationProgress > _operationLimit)
        return;

      // Inside an operation, steps are clamped: with limit 10, progress 8 and a step of 5, only 2
      // are applied; outside an operation no clamping happens.
      if (_operationProgress + stepCount > _operationLimit)
        stepCount = _operationLimit - _operationProgress;

      _operationProgress += stepCount;
    }

    _meter.MeterProgressUpdate(stepCount);
    _totalProgress += stepCount;
  }
}
