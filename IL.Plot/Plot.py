# Chart module of IL.Plot: each Program<id>.py that Plot.Draw writes imports it and calls Plot.Plot.
import matplotlib
matplotlib.use("Agg")
import matplotlib.pyplot as plt


class Plot:
    @staticmethod
    def Plot(data, curveNames, n, dt, path, title, xlabel, ylabel):
        """Draws column j of data against time (row index times dt) as curve curveNames[j] and saves the chart at path."""
        t = [i * dt for i in range(len(data))]
        fig, ax = plt.subplots()
        for j in range(n):
            ax.plot(t, [row[j] for row in data], label=curveNames[j])
        ax.set_title(title)
        ax.set_xlabel(xlabel)
        ax.set_ylabel(ylabel)
        ax.legend()
        fig.savefig(path)
        plt.close(fig)
