/* Stand-in for the native ODE solver library (libiode): not the real routines, but small ones that
 * really integrate, with the same entry points and arguments.
 * - dodesol_rkm9st: explicit adaptive Runge-Kutta-Merson (4th order, embedded error estimate).
 * - the four others: one adaptive linearly implicit Rosenbrock scheme (ROS2, L-stable, with the
 *   linearly implicit Euler step as its error estimate), for every step, also in rkm9mk*. The n
 *   routines form the Jacobi matrix by finite differences of rhs, the a routines call the Jacobi
 *   routine handed in. ipar is not read.
 * Error control: |error_i| <= ep * max(|y_i|, tr). A step never passes tEnd; on return t = tEnd,
 * y holds the state and h the next step, or ierr = 1 once a rejected step falls below hm. */
#include <float.h>
#include <math.h>
#include <string.h>

typedef void (*rhs_t)(int *n, double *t, double *y, double *dy);
typedef void (*jac_t)(int *n, double *t, double *y, double *a);
/* One trial step of size h from (t, y): writes the new state to w[0..n) and returns the error,
 * scaled so that 1 is the largest accepted; the rest of w is its work space. */
typedef double (*scheme_t)(int n, double t, double h, double *y, rhs_t rhs, jac_t jac, double ep, double tr, double *w, int *kd);

static void call(rhs_t rhs, int n, double t, double *y, double *dy)
{
    rhs(&n, &t, y, dy);
}

static double scaled(int n, const double *e, const double *y, double ep, double tr)
{
    double err = 0;
    for (int i = 0; i < n && !isnan(err); i++) {
        double q = fabs(e[i]) / (ep * fmax(fabs(y[i]), tr));
        if (isnan(q) || q > err) err = q;
    }
    return err;
}

static double merson(int n, double t, double h, double *y, rhs_t rhs, jac_t jac, double ep, double tr, double *w, int *kd)
{
    double *yn = w, *k1 = w + n, *k2 = k1 + n, *k3 = k2 + n, *k4 = k3 + n, *k5 = k4 + n, *s = k5 + n, *e = s + n;
    call(rhs, n, t, y, k1);
    for (int i = 0; i < n; i++) s[i] = y[i] + h * k1[i] / 3;
    call(rhs, n, t + h / 3, s, k2);
    for (int i = 0; i < n; i++) s[i] = y[i] + h * (k1[i] + k2[i]) / 6;
    call(rhs, n, t + h / 3, s, k3);
    for (int i = 0; i < n; i++) s[i] = y[i] + h * (k1[i] + 3 * k3[i]) / 8;
    call(rhs, n, t + h / 2, s, k4);
    for (int i = 0; i < n; i++) s[i] = y[i] + h * (k1[i] - 3 * k3[i] + 4 * k4[i]) / 2;
    call(rhs, n, t + h, s, k5);
    for (int i = 0; i < n; i++) {
        yn[i] = y[i] + h * (k1[i] + 4 * k4[i] + k5[i]) / 6;
        e[i] = h * (2 * k1[i] - 9 * k3[i] + 8 * k4[i] - k5[i]) / 30;
    }
    return scaled(n, e, y, ep, tr);
}

/* LU factors of the column-stored m (m[j*n+i] is row i, column j) with partial pivoting; the
 * pivot rows go to kd. Returns nonzero for a singular matrix. */
static int factor(int n, double *m, int *kd)
{
    for (int k = 0; k < n; k++) {
        int p = k;
        for (int i = k + 1; i < n; i++)
            if (fabs(m[k * n + i]) > fabs(m[k * n + p])) p = i;
        kd[k] = p;
        if (m[k * n + p] == 0) return 1;
        for (int j = 0; j < n; j++) {
            double swap = m[j * n + k];
            m[j * n + k] = m[j * n + p];
            m[j * n + p] = swap;
        }
        for (int i = k + 1; i < n; i++) {
            m[k * n + i] /= m[k * n + k];
            for (int j = k + 1; j < n; j++) m[j * n + i] -= m[k * n + i] * m[j * n + k];
        }
    }
    return 0;
}

static void solve(int n, const double *m, const int *kd, double *b)
{
    for (int k = 0; k < n; k++) {
        double swap = b[k];
        b[k] = b[kd[k]];
        b[kd[k]] = swap;
        for (int i = k + 1; i < n; i++) b[i] -= m[k * n + i] * b[k];
    }
    for (int k = n - 1; k >= 0; k--) {
        for (int j = k + 1; j < n; j++) b[k] -= m[j * n + k] * b[j];
        b[k] /= m[k * n + k];
    }
}

/* (I - g h J) k1 = f(t, y) + g h ft; (I - g h J) k2 = f(t + h, y + h k1) - 2 k1 - g h ft;
 * y + h (3 k1 + k2) / 2 is the new state, y + h k1 the first-order one. */
static double rosenbrock(int n, double t, double h, double *y, rhs_t rhs, jac_t jac, double ep, double tr, double *w, int *kd)
{
    double g = 1 + 1 / sqrt(2), *yn = w, *f0 = w + n, *ft = f0 + n, *k1 = ft + n, *k2 = k1 + n, *s = k2 + n, *e = s + n;
    double *a = e + n, *m = a + n * n, d = sqrt(DBL_EPSILON) * fmax(fabs(t), 1);
    call(rhs, n, t, y, f0);
    call(rhs, n, t + d, y, ft);
    for (int i = 0; i < n; i++) ft[i] = (ft[i] - f0[i]) / d;
    if (jac) jac(&n, &t, y, a);
    else
        for (int j = 0; j < n; j++) {
            double yj = y[j], dj = sqrt(DBL_EPSILON) * fmax(fabs(yj), 1);
            y[j] = yj + dj;
            call(rhs, n, t, y, s);
            y[j] = yj;
            for (int i = 0; i < n; i++) a[j * n + i] = (s[i] - f0[i]) / dj;
        }
    for (int i = 0; i < n * n; i++) m[i] = -g * h * a[i];
    for (int i = 0; i < n; i++) m[i * n + i] += 1;
    if (factor(n, m, kd)) return INFINITY;
    for (int i = 0; i < n; i++) k1[i] = f0[i] + g * h * ft[i];
    solve(n, m, kd, k1);
    for (int i = 0; i < n; i++) s[i] = y[i] + h * k1[i];
    call(rhs, n, t + h, s, k2);
    for (int i = 0; i < n; i++) k2[i] -= 2 * k1[i] + g * h * ft[i];
    solve(n, m, kd, k2);
    for (int i = 0; i < n; i++) {
        yn[i] = y[i] + h * (3 * k1[i] + k2[i]) / 2;
        e[i] = h * (k1[i] + k2[i]) / 2;
    }
    return scaled(n, e, y, ep, tr);
}

/* Steps from t to tEnd, each as large as the error allows; order is that of the error estimate. */
static void drive(scheme_t scheme, double order, int *n, double *t, double *tEnd, double *y, rhs_t rhs, jac_t jac,
                  double *h, double *hm, double *ep, double *tr, double *dpar, int *kd, int *ierr)
{
    *ierr = 0;
    while (*t < *tEnd) {
        int last = *h >= *tEnd - *t;
        double step = last ? *tEnd - *t : *h;
        double err = scheme(*n, *t, step, y, rhs, jac, *ep, *tr, dpar, kd);
        *h = step * fmin(5, fmax(0.2, 0.9 * pow(err, -1 / order)));
        if (err <= 1) {
            memcpy(y, dpar, *n * sizeof(double));
            *t = last ? *tEnd : *t + step;
        } else if (*h < *hm) {
            *ierr = 1;
            return;
        }
    }
}

void dodesol_rkm9st(int *ipar, int *n, double *t, double *tEnd, double *y, rhs_t rhs, double *h, double *hm,
                    double *ep, double *tr, double *dpar, int *ierr)
{
    drive(merson, 5, n, t, tEnd, y, rhs, 0, h, hm, ep, tr, dpar, 0, ierr);
}

void dodesol_rkm9mkn(int *ipar, int *n, double *t, double *tEnd, double *y, rhs_t rhs, double *h, double *hm,
                     double *ep, double *tr, double *dpar, int *kd, int *ierr)
{
    drive(rosenbrock, 2, n, t, tEnd, y, rhs, 0, h, hm, ep, tr, dpar, kd, ierr);
}

void dodesol_mk52lfn(int *ipar, int *n, double *t, double *tEnd, double *y, rhs_t rhs, double *h, double *hm,
                     double *ep, double *tr, double *dpar, int *kd, int *ierr)
{
    drive(rosenbrock, 2, n, t, tEnd, y, rhs, 0, h, hm, ep, tr, dpar, kd, ierr);
}

void dodesol_rkm9mka(int *ipar, int *n, double *t, double *tEnd, double *y, rhs_t rhs, jac_t jac, double *h,
                     double *hm, double *ep, double *tr, double *dpar, int *kd, int *ierr)
{
    drive(rosenbrock, 2, n, t, tEnd, y, rhs, jac, h, hm, ep, tr, dpar, kd, ierr);
}

void dodesol_mk52lfa(int *ipar, int *n, double *t, double *tEnd, double *y, rhs_t rhs, jac_t jac, double *h,
                     double *hm, double *ep, double *tr, double *dpar, int *kd, int *ierr)
{
    drive(rosenbrock, 2, n, t, tEnd, y, rhs, jac, h, hm, ep, tr, dpar, kd, ierr);
}
