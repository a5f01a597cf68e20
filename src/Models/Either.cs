namespace BaseServices
{
    /// <summary>
    /// Either an error (Left, an error index) or a result (Right); Match hands the one held to
    /// its function.
    /// </summary>
    public class Either<TLeft, TRight>
    {
        private readonly TLeft _left;
        private readonly TRight _right;
        private readonly bool _isRight;

        public Either(TLeft left) { _left = left; }

        public Either(TRight right) { _right = right; _isRight = true; }

        public static Either<TLeft, TRight> Left(TLeft left) => new Either<TLeft, TRight>(left, default, false);

        public static Either<TLeft, TRight> Right(TRight right) => new Either<TLeft, TRight>(default, right, true);

        private Either(TLeft left, TRight right, bool isRight) { _left = left; _right = right; _isRight = isRight; }

        public T Match<T>(Func<TLeft, T> left, Func<TRight, T> right) => _isRight ? right(_right) : left(_left);
    }
}
