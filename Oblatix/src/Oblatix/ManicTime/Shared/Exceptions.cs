namespace Oblatix.ManicTime.Shared;

/// <summary>Answered with 404 by the MVC exception filter.</summary>
public class NotFoundException : Exception
{
	public NotFoundException(string message) : base(message) { }

	public NotFoundException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Answered with 400 by the MVC exception filter.</summary>
public class OperationValidationException : Exception
{
	public OperationValidationException(string message) : base(message) { }
}

/// <summary>Answered with 409 by the MVC exception filter.</summary>
public class ConcurrencyException : Exception
{
	public ConcurrencyException(string message) : base(message) { }
}
