/*
 * Holds a 4x4 matrix together with an identity flag, so transforms and multiplications return
 * their input unchanged instead of doing matrix math while the flag is set. Value and the methods
 * check the flag before using the matrix field. While the flag is set, that field can still hold
 * an older matrix, so other code must not read it without checking isIdentity. The constructors
 * that take a matrix and the Set methods clear the flag, except SetIdentity and
 * SetMatrixAndCheckForIdentity with an identity input.
 */
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Transformation class contains transformation matrix.
    /// TransformWithoutTranslation method can be used to transform direction vectors (normals, forces, velocities, ...).
    /// </summary>
    public class Transformation
    {
        /// <summary>
        /// When true, the matrix field is ignored; the parameterless constructor, SetIdentity and
        /// SetMatrixAndCheckForIdentity set it.
        /// </summary>
        private bool isIdentity;
        /// <summary>
        /// Meaningful only while isIdentity is false; any direct read must check that flag first.
        /// </summary>
        internal Matrix matrix;

        public bool IsIdentity
        {
            get { return this.isIdentity; }
            private set { this.isIdentity = value; }
        }

        public Matrix Value
        {
            get 
            {  
                if (this.IsIdentity)
                    return Matrix.Identity;

                return this.matrix;
            }
            set
            {
                // Any assigned matrix clears the flag, even an identity one, so later operations
                // do full matrix math.
                this.matrix = value;
                this.IsIdentity = false;
            }
        }

        public Transformation()
        {
            IsIdentity = true;
        }

        public Transformation(Matrix matrix)
        {
            this.matrix = matrix;
            this.IsIdentity = false;
        }

        public Transformation(ref Matrix matrix)
        {
            this.matrix = matrix;
            this.IsIdentity = false;
        }
        
        public void Transform(ref Vector3 source, out Vector4 destination)
        {
            if (IsIdentity)
            {
                 // Identity yields the point with W = 1, which is what Vector3.Transform gives for
                 // an identity matrix.
                 destination = new Vector4(source, 1.0f);
                 return;
            }

            Vector3.Transform(ref source, ref matrix, out destination);
        }

        public void Transform(ref Vector3 source, out Vector3 destination)
        {
            if (IsIdentity)
            {
                destination = source;
                return;
            }

            Vector4 transformedVector;
            Vector3.Transform(ref source, ref matrix, out transformedVector);
            // W is dropped without dividing by it, so the result equals the transformed point only
            // when the matrix's last column is (0, 0, 0, 1).
            destination = new Vector3(transformedVector.X, transformedVector.Y, transformedVector.Z);
        }

        public void TransformWithoutTranslation(ref Vector3 source, out Vector3 destination)
        {
            if (IsIdentity)
            {
                destination = source;
                return;
            }

            // Only the upper 3x3 part is used, so with a translation of (5, 0, 0) the direction
            // (1, 0, 0) stays (1, 0, 0).
            Vector3.TransformNormal(ref source, ref matrix, out destination);
        }


        public void SetIdentity()
        {
            // The field is overwritten with Identity only when the flag was clear, so after this
            // call it no longer holds an older matrix.
            if (!IsIdentity)
            {
                IsIdentity = true;
                this.matrix = Matrix.Identity;
            }
        }

        public void SetMatrix(Matrix matrix)
        {
            this.matrix = matrix;
            IsIdentity = false;
        }

        public void SetMatrix(ref Matrix matrix)
        {
            this.matrix = matrix;
            IsIdentity = false;
        }

        /// <summary>
        /// SetMatrixAndCheckForIdentity sets Matrix but only if it is not equal to Identity matrix
        /// </summary>
        /// <param name="matrix"></param>
        public void SetMatrixAndCheckForIdentity(Matrix matrix)
        {
            // An identity input only sets the flag and leaves the field as it was; Value still
            // returns Matrix.Identity.
            if (matrix.IsIdentity)
            {
                IsIdentity = true;
                return;
            }

            this.matrix = matrix;
            IsIdentity = false;
        }

        /// <summary>
        /// SetMatrixAndCheckForIdentity sets Matrix but only if it is not equal to Identity matrix
        /// </summary>
        /// <param name="matrix"></param>
        public void SetMatrixAndCheckForIdentity(ref Matrix matrix)
        {
            if (matrix.IsIdentity)
            {
                IsIdentity = true;
                return;
            }

            this.matrix = matrix;
            IsIdentity = false;
        }

        /// <summary>
        /// set transformation matrix elements; IsIdentity is set to false
        /// </summary>
        public void SetMatrix(float M11, float M12, float M13, float M14,
                              float M21, float M22, float M23, float M24,
                              float M31, float M32, float M33, float M34,
                              float M41, float M42, float M43, float M44)
        {
            // Elements are written in place, and the flag is cleared even when the values form an
            // identity matrix.
            matrix.M11 = M11; matrix.M12 = M12; matrix.M13 = M13; matrix.M14 = M14;
            matrix.M21 = M21; matrix.M22 = M22; matrix.M23 = M23; matrix.M24 = M24;
            matrix.M31 = M31; matrix.M32 = M32; matrix.M33 = M33; matrix.M34 = M34;
            matrix.M41 = M41; matrix.M42 = M42; matrix.M43 = M43; matrix.M44 = M44;

            IsIdentity = false;
        }

        /// <summary>
        /// LeftMultiply returns rightMatrix * this.matrix
        /// </summary>
        public Matrix LeftMultiply(Transformation rightTransform)
        {
            // Computes this.matrix × rightTransform.matrix, with this matrix on the left; when
            // either operand is null or identity, the other is returned, or Identity when both
            // are.
            if (this.isIdentity)
                return rightTransform != null ? rightTransform.Value : Matrix.Identity;
                
            if (rightTransform == null || rightTransform.isIdentity)
                return this.matrix;

            Matrix retMatrix;
            Matrix.Multiply(ref this.matrix, ref rightTransform.matrix, out retMatrix);
            return retMatrix;
        }

        /// <summary>
        /// RightMultiply returns this.matrix * leftMatrix
        /// </summary>
        /// <param name="leftTransform"></param>
        /// <returns></returns>
        public Matrix RightMultiply(Transformation leftTransform)
        {
            // Computes leftTransform.matrix × this.matrix, with this matrix on the right; when
            // either operand is null or identity, the other is returned, or Identity when both
            // are.
            if (this.isIdentity)
                return leftTransform != null ? leftTransform.Value : Matrix.Identity;

            if (leftTransform == null || leftTransform.isIdentity)
                return this.matrix;

            Matrix retMatrix;
            Matrix.Multiply(ref leftTransform.matrix, ref this.matrix, out retMatrix);
            return retMatrix;
        }

        /// <summary>
        /// LeftMultiply returns rightMatrix * this.matrix
        /// </summary>
        /// <param name="rightMatrix"></param>
        /// <returns></returns>
        public Matrix LeftMultiply(ref Matrix rightMatrix)
        {
            // Uses the same order as the Transformation overload, this × rightMatrix, and returns
            // rightMatrix unchanged when this is identity.
            if (this.isIdentity)
                return rightMatrix;
            
            Matrix retMatrix;
            Matrix.Multiply(ref this.matrix, ref rightMatrix, out retMatrix);
            return retMatrix;
        }

        /// <summary>
        /// RightMultiply returns this.matrix * leftMatrix
        /// </summary>
        /// <param name="leftMatrix"></param>
        /// <returns></returns>
        public Matrix RightMultiply(ref Matrix leftMatrix)
        {
            // Computes leftMatrix × this and returns leftMatrix unchanged when this is identity.
            if (this.isIdentity)
                return leftMatrix;
            
            Matrix retMatrix;
            Matrix.Multiply(ref leftMatrix, ref this.matrix, out retMatrix);
            return retMatrix;
        }
    }
}
